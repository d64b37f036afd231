// Stand-in for Firebase's Firebase.DependencyStatus: whether Firebase can run on this machine.
namespace Firebase
{
    public enum DependencyStatus
    {
        Available,
        UnavailableOther,
    }
}
