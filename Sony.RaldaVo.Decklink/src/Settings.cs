/*
 * Stores every value in one Hashtable under the key "layer/name", so "PreviewBias" on layer 1 and
 * on layer 2 are separate entries. Set skips a value equal to the one stored; otherwise it stores
 * the value and calls ReceiveMessage on each registered recipient. The typed getters convert
 * whatever object is stored.
 */
using System;
using System.Collections;

namespace Sony.RaldaVo
{
    // Keeps setting values by name and layer, and tells its recipients when one changes.
    public class Settings : ISettingsEx
    {
        private class ChangeMessage : IMessage
        {
        }

        private Hashtable myValues = new Hashtable();
        private ArrayList myRecipients = new ArrayList();

        public void BeginNotifications(IMessageRecipient recipient)
        {
            myRecipients.Add(recipient);
        }

        public void EndNotifications(IMessageRecipient recipient)
        {
            myRecipients.Remove(recipient);
        }

        private object Get(string name, uint layer)
        {
            // A key that was never set gives null. Convert then turns null into 0, false or 0.0,
            // so reading PreviewFormatLock before any Set gives false instead of throwing.
            return myValues[layer + "/" + name];
        }

        private void Set(string name, uint layer, object value)
        {
            string key = layer + "/" + name;
            // Equals also compares the boxed type. A stored int 5 does not equal a uint 5, so
            // SetUInt32 after SetInt32 with the same number still stores the value and notifies.
            if (value.Equals(myValues[key]))
            {
                return;
            }
            myValues[key] = value;

            IMessage msg = new ChangeMessage();
            // Recipients are copied first, so one may call BeginNotifications or EndNotifications
            // while being notified without breaking the loop.
            foreach (IMessageRecipient recipient in myRecipients.ToArray())
            {
                recipient.ReceiveMessage(msg);
            }
        }

        public void GetInt32(string name, uint layer, out int value)
        {
            value = Convert.ToInt32(Get(name, layer));
        }

        public void GetUInt32(string name, uint layer, out uint value)
        {
            // A negative Int32 stored under this key makes Convert.ToUInt32 throw
            // OverflowException.
            value = Convert.ToUInt32(Get(name, layer));
        }

        public void GetBool(string name, uint layer, out bool value)
        {
            value = Convert.ToBoolean(Get(name, layer));
        }

        public void GetDouble(string name, uint layer, out double value)
        {
            value = Convert.ToDouble(Get(name, layer));
        }

        public void SetInt32(string name, uint layer, int value)
        {
            Set(name, layer, value);
        }

        public void SetUInt32(string name, uint layer, uint value)
        {
            Set(name, layer, value);
        }

        public void SetBool(string name, uint layer, bool value)
        {
            Set(name, layer, value);
        }

        public void SetDouble(string name, uint layer, double value)
        {
            Set(name, layer, value);
        }
    }
}
