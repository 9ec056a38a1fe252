/*
 * Holds one LockChat task record: its type, owner and device, origin IP, creation time, status
 * with its own timestamp and data, task payload, a failure counter, additional data and an email
 * flag. The constructors chain from the default one, which gives every field an explicit
 * placeholder, up to versions that add owner details and additional data, each rejecting the null
 * strings it receives. GetPreviousTaskIfAny uses the additional data as a key to fetch the most
 * recent earlier task with the same key from the lockchat_tasks table.
 */
namespace KHelperFunctions
{
    using MySql.Data.MySqlClient;
    using System;
    using System.ComponentModel.DataAnnotations;

    #region Class LockChatTask
    [Serializable]
    public sealed class LockChatTask
    {
        #region Private Members
        /// <summary>
        /// -1 until assigned; also used as the exclusive upper bound when searching for a previous
        /// task.
        /// </summary>
        private Int64 m_nTaskID;
        private LockChatTaskType m_objTaskType;
        private string m_strTaskOwner;
        private string m_strTaskOwnerDeviceID;
        private string m_strDevice;
        private string m_strPublicIP;
        private DateTime m_dtTaskCreatedOn;
        private LockChatTaskStatus m_objTaskStatus;
        private DateTime m_dtStatusModifiedOn;
        private string m_strStatusData;
        private string m_strTaskData;
        /// <summary>
        /// Starts at -1, not 0, in the default constructor.
        /// </summary>
        private Int16 m_nFailedCount;
        /// <summary>
        /// Lookup key for GetPreviousTaskIfAny; when it is empty, no lookup is made.
        /// </summary>
        private string m_strAdditionalData;
        private bool m_bEmailSent;
        #endregion

        #region Public Properties
        public Int64 TaskID
        {
            get { return (this.m_nTaskID); }
            set { (this.m_nTaskID) = value; }
        }

        public LockChatTaskType TaskType
        {
            get { return (this.m_objTaskType); }
            set { (this.m_objTaskType) = value; }
        }

        public string TaskOwner
        {
            get { return (this.m_strTaskOwner); }
            set { (this.m_strTaskOwner) = value; }
        }

        public string TaskOwnerDeviceID
        {
            get { return (this.m_strTaskOwnerDeviceID); }
            set { (this.m_strTaskOwnerDeviceID) = value; }
        }

        public string Device
        {
            get { return (this.m_strDevice); }
            set { (this.m_strDevice) = value; }
        }

        public string PublicIP
        {
            get { return (this.m_strPublicIP); }
            set { (this.m_strPublicIP) = value; }
        }

        public DateTime TaskCreatedOn
        {
            get { return (this.m_dtTaskCreatedOn); }
            set { (this.m_dtTaskCreatedOn) = value; }
        }

        public LockChatTaskStatus TaskStatus
        {
            get { return (this.m_objTaskStatus); }
            set { (this.m_objTaskStatus) = value; }
        }

        public DateTime StatusModifiedOn
        {
            get { return (this.m_dtStatusModifiedOn); }
            set { (this.m_dtStatusModifiedOn) = value; }
        }

        public string StatusData
        {
            get { return (this.m_strStatusData); }
            set { (this.m_strStatusData) = value; }
        }

        public string TaskData
        {
            get { return (this.m_strTaskData); }
            set { (this.m_strTaskData) = value; }
        }

        public Int16 FailedCount
        {
            get { return (this.m_nFailedCount); }
            set { (this.m_nFailedCount) = value; }
        }

        public string AdditionalData
        {
            get { return (this.m_strAdditionalData); }
            set { (this.m_strAdditionalData) = value; }
        }

        public bool EmailSent
        {
            get { return (this.m_bEmailSent); }
            set { (this.m_bEmailSent) = value; }
        }
        #endregion

        #region Constructor

        /// <summary>
        /// Default constructor
        /// </summary>
        public LockChatTask()
        {
            // Every field gets a placeholder: -1 for the ID and failure count, INVALID for type
            // and status, MinValue for both dates and empty strings elsewhere, so no string
            // property reads back null after construction.
            this.m_nTaskID = -1;
            this.m_objTaskType = LockChatTaskType.INVALID;
            this.m_strTaskOwner = "";
            this.m_strTaskOwnerDeviceID = "";
            this.m_strDevice = "";
            this.m_strPublicIP = "";
            this.m_dtTaskCreatedOn = DateTime.MinValue;
            this.m_objTaskStatus = LockChatTaskStatus.INVALID;
            this.m_dtStatusModifiedOn = DateTime.MinValue;
            this.m_strStatusData = "";
            this.m_strTaskData = "";
            this.m_nFailedCount = -1;
            this.m_strAdditionalData = "";
            this.m_bEmailSent = false;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="lockChatTaskType">type of the task</param>
        /// <param name="strTaskData">data for the task</param>
        public LockChatTask(LockChatTaskType lockChatTaskType, string strTaskData)
            : this()
        {
            this.m_objTaskType = lockChatTaskType;
            // A null task payload throws ArgumentNullException; an empty string is accepted.
            this.m_strTaskData = strTaskData ?? throw new ArgumentNullException(nameof(strTaskData));
        }

        /// <summary>
        /// Chains through the two-argument constructor, so the task-data null check runs first,
        /// then owner, device and IP are checked in that order.
        /// </summary>
        public LockChatTask(LockChatTaskType lockChatTaskType, string strTaskOwner, string strDevice, string strPublicIP, string strTaskData)
            : this(lockChatTaskType, strTaskData)
        {
            this.m_strTaskOwner = strTaskOwner ?? throw new ArgumentNullException(nameof(strTaskOwner));
            this.m_strDevice = strDevice ?? throw new ArgumentNullException(nameof(strDevice));
            this.m_strPublicIP = strPublicIP ?? throw new ArgumentNullException(nameof(strPublicIP));
        }

        /// <summary>
        /// Adds the additional data that GetPreviousTaskIfAny later uses as its key; null throws,
        /// while an empty string is accepted but turns that lookup off.
        /// </summary>
        public LockChatTask(LockChatTaskType lockChatTaskType, string strTaskOwner, string strDevice, string strPublicIP, string strTaskData, string strAdditionalData)
            : this(lockChatTaskType, strTaskOwner, strDevice, strPublicIP, strTaskData)
        {
            this.m_strAdditionalData = strAdditionalData ?? throw new ArgumentNullException(nameof(strAdditionalData));
        }
        #endregion

        #region Database Interaction
        /// <summary>
        /// Returns null when AdditionalData is empty or the type is not one of the nine group
        /// operations listed; other types match no case. The caller supplies and owns the
        /// connection, which must already be open for ExecuteReader to run. Database errors are not
        /// caught here.
        /// </summary>
        public LockChatTask GetPreviousTaskIfAny(MySqlConnection connection)
        {
            LockChatTask lockChatTask = null;
            if (!String.IsNullOrEmpty(this.m_strAdditionalData))
            {
                switch (m_objTaskType)
                {
                    case LockChatTaskType.ADD_MEMBERS:
                    case LockChatTaskType.REMOVE_MEMBERS:
                    case LockChatTaskType.APPOINT_ADMIN:
                    case LockChatTaskType.DISMISS_ADMIN:
                    case LockChatTaskType.EXIT_GROUP:
                    case LockChatTaskType.DELETE_GROUP:
                    case LockChatTaskType.CHANGE_GROUP_NAME:
                    case LockChatTaskType.CHANGE_GROUP_AVATAR:
                    case LockChatTaskType.CHANGE_GROUP_DESCRIPTION:
                        {
                            // Picks the nearest lower ID with the same additional data. If tasks
                            // 5, 8 and 12 share it and this task's ID is 12, task 8 is returned;
                            // with no earlier match, reader.Read returns false and the result
                            // stays null.
                            string strQuery = "SELECT * FROM lockchat_tasks WHERE additional_data=@additional_data AND lc_task_id<@lc_task_id ORDER BY lc_task_id DESC LIMIT 1;";
                            using (MySqlCommand command = new MySqlCommand(strQuery, connection))
                            {
                                // Both values go in as command parameters rather than into the
                                // query text.
                                command.Parameters.AddWithValue("@additional_data", this.m_strAdditionalData);
                                command.Parameters.AddWithValue("@lc_task_id", this.m_nTaskID);

                                using (MySqlDataReader reader = command.ExecuteReader())
                                {
                                    if (reader.Read())
                                    {
                                        // Only the first row is read, and LockChatObjectBuilder
                                        // turns its columns into the returned task.
                                        lockChatTask = LockChatObjectBuilder.LockChatTaskFromDbReader(reader);
                                    }
                                }
                            }
                            break;
                        }
                }
            }

            return (lockChatTask);
        }
        #endregion
    }
    #endregion
}
