/*
 * Holds metadata for one stored file: identity, password, names, size, timestamps and a transfer
 * range with resume data. Setters normalize input, turning null strings into empty and
 * out-of-range numbers into zero, so an empty string or zero means unset. Merge fills this
 * instance's unset fields from another FileOption with the same ID. CorrectCustomizeRange then
 * clips the transfer range to the file size. DataTokens holds extra named values and is created on
 * first access.
 */
using System;
using System.ComponentModel;

namespace Diamond.FileStorage
{
    public class FileOption
    {
        /// <summary>
        /// Numeric backing fields; their setters store 0 for non-positive input, so 0 means unset.
        /// </summary>
        private long m_FileSize;
        private int m_TransferSpeed;
        private long m_TransferOffset;
        private long m_TransferLength;
        /// <summary>
        /// Stays null until DataTokens is read; Merge reads this field directly so a source
        /// instance never gains an empty dictionary.
        /// </summary>
        private INameDictionary<Object> m_DataTokens;

        [DefaultValue(0)]
        [ReadOnly(true)]
        public long ID { get; set; }

        private String m_Password = String.Empty;
        /// <summary>
        /// 访问文件需要的密码
        /// </summary>
        [DefaultValue("")]
        public String Password
        {
            get { return m_Password; }
            // Null or empty input is stored as String.Empty, so this getter never returns null;
            // the other string properties follow the same rule.
            set { m_Password = String.IsNullOrEmpty(value) ? String.Empty : value; }
        }

        private String m_ProgressReportID = String.Empty;
        [DefaultValue("")]
        public String ProgressReportID
        {
            get { return m_ProgressReportID; }
            set { m_ProgressReportID = String.IsNullOrEmpty(value) ? String.Empty : value; }
        }

        /// <summary>
        /// 文件保存的实际路径
        /// </summary>
        [DefaultValue("")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public String ReferencePath
        {
            get { return m_ReferencePath; }
            set { m_ReferencePath = String.IsNullOrEmpty(value) ? String.Empty : value; }
        }

        private String m_ReferencePath = String.Empty;

        [DefaultValue("")]
        public String FileName
        {
            get { return m_FileName; }
            set { m_FileName = String.IsNullOrEmpty(value) ? String.Empty : value; }
        }

        private String m_FileName = String.Empty;

        [Browsable(false)]
        public String Extension
        {
            // Computed from FileName on every read; it has no setter and no backing field.
            get { return Functions.GetFileExtension(m_FileName); }
        }

        private String m_ContentType = String.Empty;
        [DefaultValue("")]
        public String ContentType
        {
            get { return m_ContentType; }
            set { m_ContentType = String.IsNullOrEmpty(value) ? String.Empty : value; }
        }

        [DefaultValue(0)]
        public Int64 FileSize
        {
            get { return m_FileSize; }
            // Values of 0 or less, and Int64.MaxValue itself, are stored as 0: -5 becomes 0, while
            // 1024 stays 1024.
            set { m_FileSize = value > 0L && value < Int64.MaxValue ? value : 0L; }
        }

        public DateTime CreationTime { get; set; }
        public DateTime LastAccessTime { get; set; }
        public DateTime LastWriteTime { get; set; }

        [DefaultValue(0)]
        public int TransferSpeed
        {
            get { return m_TransferSpeed; }
            set { m_TransferSpeed = value > 0 && value < Int32.MaxValue ? value : 0; }
        }

        [DefaultValue(0)]
        public Int64 TransferOffset
        {
            get { return m_TransferOffset; }
            // A negative offset collapses to 0, which reads the same as starting at the beginning
            // of the file.
            set { m_TransferOffset = value > 0L && value < Int64.MaxValue ? value : 0L; }
        }

        [DefaultValue(0)]
        public Int64 TransferLength
        {
            get { return m_TransferLength; }
            set { m_TransferLength = value > 0L && value < Int64.MaxValue ? value : 0L; }
        }

        private bool m_TransferResumable = true;

        [DefaultValue(true)]
        public bool TransferResumable
        {
            get { return m_TransferResumable; }
            set { m_TransferResumable = value; }
        }

        private String m_TransferResumableTag = String.Empty;
        [DefaultValue("")]
        public String TransferResumableTag
        {
            get { return m_TransferResumableTag; }
            set { m_TransferResumableTag = String.IsNullOrEmpty(value) ? String.Empty : value; }
        }

        public DateTime TransferResumableDate { get; set; }

        public INameDictionary<Object> DataTokens
        {
            // Created on first read, so this property always returns a dictionary.
            get { return m_DataTokens ?? (m_DataTokens = new NameDictionary<object>(false)); }
        }

        [Browsable(false)]
        public bool IsCustomizeRange
        {
            // The setters keep both fields non-negative, so this is true only when a non-zero
            // offset or length was given. Offset 0 with length 0 means the whole file.
            get { return m_TransferOffset > 0L || m_TransferLength > 0L; }
        }

        public FileOption(long ID)
        {
            this.ID = ID;
        }

        /// <summary>
        /// Fields already set here always win; only unset ones take the other instance's values.
        /// Passing null or this instance returns it unchanged. The result is this instance, so
        /// calls can be chained.
        /// </summary>
        public virtual FileOption Merge(FileOption value)
        {
            if (value == null || ReferenceEquals(value, this))
            {
                return this;
            }

            // Called before anything is copied when the IDs differ.
            if (this.ID != value.ID)
            {
                Functions.ThrowDifferentID(ID);
            }

            if (String.IsNullOrEmpty(this.Password))
            {
                this.Password = value.Password;
            }

            if (String.IsNullOrEmpty(this.ProgressReportID))
            {
                this.ProgressReportID = value.ProgressReportID;
            }

            if (String.IsNullOrEmpty(this.ReferencePath))
            {
                this.ReferencePath = value.ReferencePath;
            }

            if (String.IsNullOrEmpty(this.FileName))
            {
                this.FileName = value.FileName;
            }

            if (String.IsNullOrEmpty(this.ContentType))
            {
                this.ContentType = value.ContentType;
            }

            // Copying goes back through the setter, so the clamping rules apply again.
            if (this.FileSize <= 0L)
            {
                this.FileSize = value.FileSize;
            }

            if (!Functions.IsValidDate(this.CreationTime))
            {
                this.CreationTime = value.CreationTime;
            }

            if (!Functions.IsValidDate(this.LastAccessTime))
            {
                this.LastAccessTime = value.LastAccessTime;
            }

            if (!Functions.IsValidDate(this.LastWriteTime))
            {
                this.LastWriteTime = value.LastWriteTime;
            }

            if (this.TransferSpeed <= 0)
            {
                this.TransferSpeed = value.TransferSpeed;
            }

            // Offset and length are copied as a pair so a range is never built from two sources.
            // With offset 100 and length 0 here, neither field is taken from value.
            if (!this.IsCustomizeRange)
            {
                this.TransferOffset = value.TransferOffset;
                this.TransferLength = value.TransferLength;
            }

            if (String.IsNullOrEmpty(this.TransferResumableTag))
            {
                this.TransferResumableTag = value.TransferResumableTag;
            }

            if (!Functions.IsValidDate(this.TransferResumableDate))
            {
                this.TransferResumableDate = value.TransferResumableDate;
            }

            var CustomizeItems = value.m_DataTokens != null ? value.m_DataTokens.ToArray() : null;
            if (CustomizeItems != null && CustomizeItems.Length > 0)
            {
                var d = this.DataTokens;
                // Checked once before the loop. If the target starts out empty, every non-null
                // source entry is written without a lookup. Otherwise a key is written only when
                // its current value is null. Null source values are never copied.
                var hasNamedItem = d.Count > 0;
                for (var i = 0; i < CustomizeItems.Length; i++)
                {
                    if (CustomizeItems[i].Value != null)
                    {
                        if (!hasNamedItem || d[CustomizeItems[i].Key] == null)
                        {
                            d[CustomizeItems[i].Key] = CustomizeItems[i].Value;
                        }
                    }
                }
            }

            return this;
        }

        /// <summary>
        /// Works on the backing fields. It does nothing until both a file size and a requested
        /// range exist.
        /// </summary>
        public void CorrectCustomizeRange()
        {
            if (m_FileSize <= 0L)
            {
                return;
            }

            if (!this.IsCustomizeRange)
            {
                return;
            }

            // Bytes left after the offset. For size 1000 and offset 1200 this is -200, so the
            // range is reset to offset 0 and length 1000.
            Int64 overplus = m_FileSize - m_TransferOffset;
            if (overplus <= 0)
            {
                m_TransferOffset = 0;
                m_TransferLength = m_FileSize;
                return;
            }

            // A missing or too-long length is cut to what remains. With size 1000 and offset 400,
            // length 0 or 900 becomes 600, while 300 is kept.
            if (m_TransferLength <= 0 || m_TransferLength > overplus)
            {
                m_TransferLength = overplus;
            }
        }
    }
}
