/*
 * Follows the same pattern as AppleTangle: a Base64 string decoded into data at type
 * initialization, plus its own order table and key, all passed to the same static helper by
 * Data(), which returns null only when IsPopulated is false.
 */
namespace UnityEngine.Purchasing.Security {
    public class GooglePlayTangle {
        private static byte[] data = System.Convert.FromBase64String("ny2ujZ+iqaaFKecpWKKurq6qr6wIqoF5nVWmvYgtV5QfMa87ZRQMwt/TXl6iSs52tEPdOmx1oODgjkvU58wr1Sf7oVdiwofuiwIv8no+voqd/pj8foMjRj3SdjhIRiriljl5hy2uoK+fLa6lrS2urq8iwJLAOzXtbEfOe+cDue9303GoAEHmg6iyZ4gm+F8rqzr8pKTJw76UoHcIs9vyAgnnli8dY8wCOny4KwCgHe8bB9X3ZtJiSMrxU2X4sBgENs/+XF+Y+82EL2q1JxykkyJF1l4WgWJrt9W4PHQZlMCxkIlbp7Rds8tUmJzVjLJhSMFLyGvk1leUsB8gXdKvZ7oUm0GX/J6iZBpIoxhlgdY8hq7mAjTV/7+mMiX2sR6mhK2srq+u");
        private static int[] order = new int[] { 0,4,7,13,5,5,10,12,11,12,13,12,12,13,14 };
        private static int key = 175;

        public static readonly bool IsPopulated = true;

        public static byte[] Data() {
        	if (IsPopulated == false)
        		return null;
            // Runs the helper on every call without caching.
            return Obfuscator.DeObfuscate(data, order, key);
        }
    }
}
