using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace VoxelGame.Reports
{
    /// <summary>
    /// Sends a <see cref="GameReport"/> to the reports server and tells what came of it.
    /// </summary>
    public sealed class ReportSender
    {
        /// <summary>The server reports are sent to in a build without <c>-reportServer</c>.</summary>
        public const string DefaultServer = "https://reports.example";
        /// <summary>The API route a report is sent to, under the server's address.</summary>
        public const string ReportsPath = "/api/reports";
        /// <summary>Longest an answer may be waited on, in seconds.</summary>
        public const int DefaultTimeoutSeconds = 60;
        /// <summary>What the log file of a sent report is called.</summary>
        public const string LogFileName = "voxineer-log.txt";
        private UnityWebRequest _request;
        private Action<ReportResult> _done;
        /// <summary>How long a report may be waited on before it is given up on; raise it for a slow connection.</summary>
        public int TimeoutSeconds { get; set; } = DefaultTimeoutSeconds;
        /// <summary>
        /// Makes a sender towards <paramref name="server"/>.
        /// </summary>
        /// <exception cref="ArgumentException"><paramref name="server"/> is not an HTTP address.</exception>
        public ReportSender(string server)
        {
            if (!IsValidServer(server)) {
                throw new ArgumentException("The report server is an http or https address.", nameof(server));
            }
            Server = server.TrimEnd('/');
        }
        /// <summary>The address the game sends reports to, without a trailing slash.</summary>
        public string Server { get; }
        /// <summary>The address a report is sent to: the API route under <see cref="Server"/>.</summary>
        public string Url => Server + ReportsPath;
        /// <summary>Whether a report has been sent and not been answered or cancelled yet.</summary>
        public bool IsSending => _request != null;
        /// <summary>What a <c>-reportServer</c> argument names, or <see cref="DefaultServer"/> when it names none; a bad address logs a warning and falls back.</summary>
        public static string ServerFrom(string commandLineServer)
        {
            if (commandLineServer == null) {
                return DefaultServer;
            }
            if (IsValidServer(commandLineServer)) {
                // A valid address is returned trimmed. An empty or blank one is not valid and
                // falls back with a warning.
                return commandLineServer.Trim();
            }
            Debug.LogWarning($"[Reports] -reportServer '{commandLineServer}' is not an http or https address; " +
                             $"reports go to {DefaultServer}.");
            return DefaultServer;
        }
        /// <summary>Whether <paramref name="server"/> names an HTTP or an HTTPS address.</summary>
        public static bool IsValidServer(string server) =>
            Uri.TryCreate(server?.Trim(), UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        /// <summary>
        /// Sends <paramref name="report"/> to <see cref="Url"/>.
        /// <para>
        /// What the server receives is always the same shape:
        /// <list type="bullet">
        /// <item><description>a part named <c>report</c>, with no file name, holding
        /// <see cref="GameReport.ToJson"/>, without the log or another file's bytes;</description></item>
        /// <item><description>a part named <c>log</c>, with <see cref="LogFileName"/> as its file
        /// name, holding what <see cref="GameReport.LogFile"/> gave, when there is a log;</description></item>
        /// <item><description>a part named <c>screenshots</c>, with the file name and content type
        /// the screenshot's own bytes say (see <see cref="GameReport.ScreenshotFileName"/>), holding
        /// <see cref="GameReport.Screenshot"/>, when there is one.</description></item>
        /// </list>
        /// </para>
        /// <para>
        /// <paramref name="done"/> is called with <see cref="ReportResult.Success"/>
        /// when the server answered 201, with <see cref="ReportResult.Refused"/> when it answered
        /// with an error, and with <see cref="ReportResult.NoConnection"/> otherwise, after which
        /// a report is free to be sent again.
        /// </para>
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="report"/> is null.</exception>
        /// <exception cref="InvalidOperationException">A report is already being sent (see <see cref="IsSending"/>).</exception>
        public void Send(GameReport report, Action<ReportResult> done)
        {
            if (report == null) {
                throw new ArgumentNullException(nameof(report));
            }
            if (IsSending) {
                throw new InvalidOperationException("A report is already being sent.");
            }
            // The JSON part always goes first. The log and the screenshot follow only when
            // present.
            var parts = new List<IMultipartFormSection> {
                new MultipartFormDataSection("report", report.ToJson(), Encoding.UTF8,
                    "application/json; charset=utf-8")
            };
            byte[] logFile = report.LogFile();
            if (logFile != null) {
                parts.Add(new MultipartFormFileSection("log", logFile, LogFileName, "text/plain; charset=utf-8"));
            }
            if (report.Screenshot != null) {
                parts.Add(new MultipartFormFileSection("screenshots", report.Screenshot,
                    report.ScreenshotFileName, report.ScreenshotContentType));
            }
            var request = UnityWebRequest.Post(Url, parts);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.timeout = TimeoutSeconds;
            // The service answers in JSON.
            request.SetRequestHeader("Accept", "application/json");
            // Stored before sending, so IsSending is true from here until the answer comes or
            // Cancel runs.
            _request = request;
            _done = done;
            // The lambda captures this request, so OnCompleted can tell it apart from one started
            // after a Cancel.
            request.SendWebRequest().completed += _ => OnCompleted(request);
        }

        /// <summary>
        /// Cancels the send in progress without calling the callback, for a menu that was closed
        /// before it was answered; does nothing when there is none. The server may still store the
        /// report.
        /// </summary>
        public void Cancel()
        {
            var request = _request;
            // The fields are cleared before Abort. If the aborted request still completes,
            // OnCompleted sees it is no longer current and never calls the callback.
            _request = null;
            _done = null;
            if (request == null) {
                return;
            }
            request.Abort();
            request.Dispose();
        }

        /// <summary>Turns a status and a JSON body into what a menu is told; 201 is a success, an answer with an <c>error</c> is a refusal, and anything else could not be sent at all (see <see cref="ReportResult"/>).</summary>
        public static ReportResult Interpret(long status, string body)
        {
            // Zero is what OnCompleted passes when no answer came, so the body is not looked at.
            if (status == 0) {
                return ReportResult.NoConnection();
            }
            JObject json = TryParseObject(body);
            // Only 201 counts as accepted. A 200 goes through the error check below like any other
            // status.
            if (status == 201) {
                var number = json?["number"];
                var url = json?["url"];
                return ReportResult.Success(
                    number is { Type: JTokenType.Integer } && int.TryParse(number.ToString(Formatting.None),
                        NumberStyles.None, CultureInfo.InvariantCulture, out int given)
                        ? given
                        : null,
                    // Only an http or https address is offered; otherwise the number stands for the report alone.
                    url is { Type: JTokenType.String } && IsValidServer(url.Value<string>())
                        ? url.Value<string>().Trim()
                        : null);
            }
            var error = json?["error"];
            // Any other status whose body has no non-blank error string counts as no connection,
            // such as a 500 with an HTML page.
            return error is { Type: JTokenType.String } && !string.IsNullOrWhiteSpace(error.Value<string>())
                ? ReportResult.Refused(error.Value<string>().Trim())
                : ReportResult.NoConnection();
        }

        private void OnCompleted(UnityWebRequest request)
        {
            // A request that was cancelled or replaced is ignored.
            if (_request != request) {
                return;
            }
            // The callback is taken and the state cleared before it runs, so done can call Send
            // again at once without hitting the IsSending check.
            var done = _done;
            _request = null;
            _done = null;
            // ProtocolError means the server did answer, with a non-2xx status, so its code and
            // body are read. A connection or data-processing error counts as no answer, with
            // status 0.
            bool responded = request.result is UnityWebRequest.Result.Success or
                                               UnityWebRequest.Result.ProtocolError;
            long status = responded ? request.responseCode : 0;
            string body = responded && request.downloadHandler != null ? request.downloadHandler.text : null;
            if (!responded) {
                Debug.LogWarning($"[Reports] No answer from {Url}: {request.error}");
            } else if (status != 201) {
                Debug.LogWarning($"[Reports] {Url} answered {status}.");
            }
            // The body was already copied into a string, so the request can be disposed before the
            // callback runs.
            request.Dispose();
            done?.Invoke(Interpret(status, body));
        }

        private static JObject TryParseObject(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) {
                return null;
            }
            try {
                // A body that is JSON but not an object, such as an array, gives null, as does one
                // that does not parse.
                return JToken.Parse(body) as JObject;
            } catch (JsonException) {
                return null;
            }
        }
    }
}
