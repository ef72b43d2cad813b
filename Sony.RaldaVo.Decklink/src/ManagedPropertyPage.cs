using System.Windows.Forms;

namespace Sony.RaldaVo
{
    // The UserControl that a property page derives from: the host hands it the object to edit
    // with SetObject, reads IsPageDirty, and calls Apply to write the page's changes back.
    public class ManagedPropertyPage : UserControl
    {
        /// <summary>
        /// While this is locked, OnPageDirty leaves the flag alone, so updates made from code do
        /// not count as user edits.
        /// </summary>
        protected HandlerLock myIgnorePageDirty = new HandlerLock();
        private bool myPageDirty = false;

        public bool IsPageDirty
        {
            get { return myPageDirty; }
        }

        public virtual void SetObject(object pUnk)
        {
        }

        public virtual void Apply()
        {
            // This clears the flag, so derived pages write their values before calling it.
            myPageDirty = false;
        }

        protected void OnPageDirty()
        {
            if (!myIgnorePageDirty.Locked)
            {
                myPageDirty = true;
            }
        }
    }
}
