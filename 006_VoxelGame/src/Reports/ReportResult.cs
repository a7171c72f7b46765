using System.Globalization;
using VoxelGame.UI;

namespace VoxelGame.Reports
{
    /// <summary>
    /// What <see cref="ReportSender"/> says about what came of a report, in the shape a pause menu
    /// wants it: sent, refused by the service, or not sent at all.
    /// </summary>
    public readonly struct ReportResult
    {
        /// <summary>What is shown when the service cannot be reached; what <see cref="NoConnection"/> answers.</summary>
        public static string NoConnectionMessage => VoxelGame.UI.Texts.Get("report.no_connection");
        /// <summary>
        /// Private, so a result only comes from Success, Refused or NoConnection. Sent is true only
        /// for Success, and Number and Url can only be set there.
        /// </summary>
        private ReportResult(bool sent, int? number, string url, string message)
        {
            // Message holds the server's own words only for Refused; the other two results take
            // their text from Texts.
            Sent = sent;
            Number = number;
            Url = url;
            Message = message;
        }
        /// <summary>Whether the service accepted the report.</summary>
        public bool Sent { get; }
        /// <summary>The number the service gave the report, when it gave one.</summary>
        public int? Number { get; }
        /// <summary>
        /// The address the service names in its answer, when the answer has one.
        /// </summary>
        public string Url { get; }
        /// <summary>Something to show the writer.</summary>
        public string Message { get; }
        /// <summary>
        /// The service accepted the report, under this <paramref name="number"/> when there is one;
        /// <paramref name="url"/> is where the report is shown, when the service names it.
        /// </summary>
        public static ReportResult Success(int? number, string url = null) => new(
            true, number, url, number is { } given
                ? Texts.Get("report.thanks_numbered", given.ToString(CultureInfo.InvariantCulture))
                : Texts.Get("report.thanks"));
        /// <summary>The service accepted the request and refused the report, for <paramref name="message"/> the user should read; see <see cref="Message"/>.</summary>
        public static ReportResult Refused(string message) => new(false, null, null, message);
        /// <summary>The service could not be reached or gave no usable answer.</summary>
        public static ReportResult NoConnection() => new(false, null, null, NoConnectionMessage);
    }
}
