/*
 * Body that CServiceBase posts to WSMain/MarkAsUpdated: which application, site and machine took
 * which version, split into four parts.
 */
namespace Updates.Common
{
    public class WSMarkAsUpdatedMessage
    {
        public string ApplicationId { get; set; }

        public string EstabelecimentoUID { get; set; }

        public string Posto { get; set; }

        public int VersionMajor { get; set; }

        public int VersionMinor { get; set; }

        public int VersionBuild { get; set; }

        public int VersionRevision { get; set; }
    }
}
