using System.Xml.Serialization;

namespace SMSEasyType.Client.BL.Dto
{
    /// <summary>
    /// RegisterResponse
    /// </summary>
    public class RegisterResponse
    {
        /// <summary>
        /// Email
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// Guid
        /// </summary>
        public string Guid { get; set; }

        /// <summary>
        /// Ticks
        /// </summary>
        public long Ticks { get; set; }

        /// <summary>
        /// WasRecreated
        /// </summary>
        public bool WasRecreated { get; set; }
    }
}
