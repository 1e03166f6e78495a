/*
 * Declares four sealed data holders made only of public get/set properties with no logic.
 * UpdateTransaction carries an array of UpdateBackup entries, and NativeInstallBarrier carries an
 * array of UpdateFile.
 */
namespace FenroRio
{
    public sealed class UpdateBackup
    {
        public string locked_old { get; set; }
        public string path { get; set; }
        public string before_sha256 { get; set; }
        public string after_sha256 { get; set; }
    }

    public sealed class UpdateTransaction
    {
        /// <summary>
        /// Reads as 0 when never assigned, because int properties default to zero.
        /// </summary>
        public int schema_version { get; set; }
        public string manifest { get; set; }
        public string manifest_file { get; set; }
        public string manifest_sha256 { get; set; }
        /// <summary>
        /// No property has an initializer, so this array and every string here stay null until
        /// assigned; readers must handle null.
        /// </summary>
        public UpdateBackup[] files { get; set; }
    }

    public sealed class AcceptedUpdate
    {
        public long sequence { get; set; }
        public string release_id { get; set; }
        public string manifest_sha256 { get; set; }
    }

    public sealed class NativeInstallBarrier
    {
        public int schema_version { get; set; }
        public string job_id { get; set; }
        public string patch_id { get; set; }
        public UpdateFile[] files { get; set; }
    }
}
