// Stand-in for Firebase's Firebase.FirebaseException: a Firebase failure with its error code (for sign-in, an AuthError).
using System;

namespace Firebase
{
    public class FirebaseException : Exception
    {
        public FirebaseException(int code, string message) : base(message) => ErrorCode = code;

        public int ErrorCode { get; }
    }
}
