/*
 * Represents one LockChat message and produces its wire text. The caller sets ExecuteObject,
 * ExecuteCommand and Body, then calls Prepare, which replaces Body with an encrypted JSON
 * envelope. GetSendMessagePayload and ToString then embed that Body in XML.
 */
namespace KHelperFunctions
{
    using Newtonsoft.Json.Linq;
    using System;
    using System.Linq;

    public sealed class LockChatMessage
    {
        private string m_strId;
        private string m_strType;
        private LockChatJid m_objFrom;
        private LockChatJid m_objTo;

        private LockChatExecuteObject m_executeObject;
        private LockChatTaskType m_executeCommand;
        private string m_strBody;

        #region Properties
        public string Id
        {
            get { return (this.m_strId); }
            set { this.m_strId = value; }
        }

        public string Type
        {
            get { return (this.m_strType); }
            set { this.m_strType = value; }
        }

        public LockChatJid From
        {
            get { return (this.m_objFrom); }
            set { this.m_objFrom = value; }
        }

        public LockChatJid To
        {
            get { return (this.m_objTo); }
            set { this.m_objTo = value; }
        }

        public LockChatExecuteObject ExecuteObject
        {
            get { return (this.m_executeObject); }
            set { this.m_executeObject = value; }
        }

        public LockChatTaskType ExecuteCommand
        {
            get { return (this.m_executeCommand); }
            set { this.m_executeCommand = value; }
        }

        public string Body
        {
            get { return (this.m_strBody); }
            set { this.m_strBody = value; }
        }
        #endregion

        public LockChatMessage()
        {
            // A Guid is 16 bytes, which Base64-encodes to 24 characters ending in "=="; taking the
            // first 22 drops exactly that padding.
            this.m_strId = System.Convert.ToBase64String(Guid.NewGuid().ToByteArray()).Substring(0, 22);
            this.m_strType = "chat";
        }

        /// <summary>
        /// Body is overwritten, so calling Prepare twice encrypts the already encrypted envelope
        /// again; call it once, after all three inputs are set.
        /// </summary>
        public void Prepare()
        {
            JObject objMessageData = new JObject();
            objMessageData.Add("object", this.m_executeObject.ToString());
            objMessageData.Add("command", this.m_executeCommand.ToString());
            objMessageData.Add("data", this.m_strBody);
            this.m_strBody = KSecure.SymmIOS.Encrypt(objMessageData.ToString(), KSecure.Constants.IOSEXCHANGE);
        }

        public string GetSendMessagePayload()
        {
            // Includes only the recipient, whereas ToString also carries the type and the sender.
            return string.Format("<message><id>{0}</id><body>{1}</body><recipients><to>{2}</to></recipients></message>", m_strId, this.m_strBody, this.m_objTo);
        }

        public override string ToString()
        {
            return string.Format("<message type=\"{0}\" to=\"{1}\" from=\"{2}\" id=\"{3}\"><body>{4}</body></message>", m_strType, this.m_objTo, this.m_objFrom, m_strId, m_strBody);
        }
    }
}
