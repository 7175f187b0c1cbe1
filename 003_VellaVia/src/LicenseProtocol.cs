namespace VellaVia
{
    /// <summary>
    /// What the license service said about a device.
    /// </summary>
    public sealed class LicenseReply
    {
        /// <summary>The token the service issued, if any.</summary>
        public string? Token { get; set; }
        /// <summary>The licensee's name, if the service gave one.</summary>
        public string? Licensee { get; set; }
        /// <summary>The service's status word — "ok" when the device is licensed.</summary>
        public string Status { get; set; } = "";
        public string Message { get; set; } = "";
        public bool NetworkError { get; set; }
        /// <summary>
        /// Starts as an empty list, so it is never null unless set to null.
        /// </summary>
        public List<LicenseMachine> Machines { get; set; } = new();
        public string ManageUrl { get; set; } = "";

        /// <summary>
        /// An exact, case-sensitive match: "OK" does not count.
        /// </summary>
        public bool IsOk => Status == "ok";
    }

    public sealed class LicenseMachine
    {
        public string Name { get; set; } = "";
        public DateTime? LastSeenUtc { get; set; }
    }
}
