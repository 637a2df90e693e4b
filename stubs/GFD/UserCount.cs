// Stands in for the maker's native user counter (UserCount): it counts the users seen in the mail flow, which does not pass through it here.
using System;

namespace ZalriNia.Utilities.NativeWrappers
{
    // Its last count has no user and no day.
    public class UserCount : IDisposable
    {
        public UserCount(uint productId, string emailSecurityPath)
        {
        }

        public int LastCountedUsers
        {
            get { return 0; }
        }

        public int LastCountedTime
        {
            get { return 0; }
        }

        public void Dispose()
        {
        }
    }
}
