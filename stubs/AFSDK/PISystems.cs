// Stand-in for the AF SDK's PISystems: only the members that Module1 calls.
namespace OSIsoft.AF
{
    public class PISystems
    {
        /// <summary>The identity that the connections made after SetApplicationIdentity present.</summary>
        public static string ApplicationIdentity { get; private set; }

        public void SetApplicationIdentity(string identity)
        {
            ApplicationIdentity = identity;
        }
    }
}
