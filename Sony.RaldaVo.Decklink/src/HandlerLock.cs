using System;

namespace Sony.RaldaVo
{
    // Guards a handler: Lock() hands back a lock that Dispose releases, and Locked is true while one is held.
    public class HandlerLock : IDisposable
    {
        private HandlerLock myOwner = null;
        private int myLockCount = 0;

        public HandlerLock()
        {
        }

        private HandlerLock(HandlerLock owner)
        {
            myOwner = owner;
            myOwner.myLockCount++;
        }

        public bool Locked
        {
            get { return myLockCount > 0; }
        }

        /// <summary>
        /// Each returned lock adds one to this owner's count, so nested locks keep Locked true
        /// until every one is disposed.
        /// </summary>
        public HandlerLock Lock()
        {
            return new HandlerLock(this);
        }

        public void Dispose()
        {
            // A second Dispose does nothing, so one lock never lowers the count twice.
            if (null != myOwner)
            {
                myOwner.myLockCount--;
                myOwner = null;
            }
        }
    }
}
