/*
 * Shows a form that takes a full name, an email address and a consent tick, then runs an embedded
 * PowerShell script to gather hardware details, posts them as JSON over HTTPS and opens the
 * returned result page in the browser. StartCheck validates the input and hands Upload to a worker
 * thread; Upload calls Collect, which runs the script and parses its JSON output. HasProcessor
 * gates both the upload and the command-line hardware check on a non-empty processor list. The
 * result field is shared state: once it is set, the button only reopens that page and the input
 * fields stay locked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

sealed class Scanner : Form {
    static readonly Color Ink = Color.FromArgb(26, 41, 52), Muted = Color.FromArgb(76, 94, 104), Green = Color.FromArgb(21, 91, 67);
    /// <summary>
    /// Base address for the upload endpoint; the host check on the returned link in Upload uses its
    /// own literal, so the two must change together.
    /// </summary>
    const string Results = "https://results.daltelin-edu.example";
    readonly TextBox name = new TextBox { Dock = DockStyle.Fill, MaxLength = 120, AccessibleName = "Фамилия, имя и отчество" };
    readonly TextBox email = new TextBox { Dock = DockStyle.Fill, MaxLength = 254, AccessibleName = "Почта GetCourse" };
    readonly CheckBox consent = new CheckBox { Text = "Согласен отправить отчёт", AutoSize = true };
    readonly Button action = new Button { Text = "Проверить компьютер", AutoSize = true, Dock = DockStyle.Fill };
    readonly Label status = new Label { AutoSize = true };
    /// <summary>
    /// Stays null until an upload returns an accepted link; StartCheck then switches the button
    /// from running a check to reopening this address.
    /// </summary>
    Uri result;

    /// <summary>
    /// Exit codes for the two switches: 0 means the embedded script mentions Win32_Processor, or
    /// that collection produced at least one processor row; any exception during collection yields
    /// 1. Any other arguments start the form and return 0.
    /// </summary>
    [STAThread] static int Main(string[] args) {
        if (args.Length == 1 && args[0] == "--self-test") return ReadScript().Contains("Win32_Processor") ? 0 : 1;
        if (args.Length == 1 && args[0] == "--check-hardware") {
            try { return HasProcessor(Collect(new JavaScriptSerializer())) ? 0 : 1; } catch { return 1; }
        }
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new Scanner()); return 0;
    }

    Scanner() {
        Text = "Ромашка — проверка компьютера"; Font = new Font("Segoe UI", 12); AutoScaleMode = AutoScaleMode.Font;
        StartPosition = FormStartPosition.CenterScreen; ClientSize = new Size(565, 530); MinimumSize = new Size(410, 400);
        BackColor = Color.FromArgb(240, 245, 243); ForeColor = Ink;
        var viewport = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(24) };
        Controls.Add(viewport);
        var layout = new TableLayoutPanel { Dock = DockStyle.Top, Padding = new Padding(24), ColumnCount = 1,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Color.White };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        viewport.Controls.Add(layout);
        layout.Controls.Add(new Label { Text = "Ромашка", Font = new Font(Font.FontFamily, 11, FontStyle.Bold), ForeColor = Green, AutoSize = true });
        var title = new Label { Text = "Проверка компьютера", Font = new Font(Font.FontFamily, 22, FontStyle.Bold), AutoSize = true };
        layout.Controls.Add(title);
        var subtitle = new Label { Text = "Узнайте, подойдёт ли ваш компьютер для обучения.", ForeColor = Muted, AutoSize = true, Margin = new Padding(3, 5, 3, 18) };
        layout.Controls.Add(subtitle);
        layout.Controls.Add(new Label { Text = "Фамилия, имя и отчество", AutoSize = true, Font = new Font(Font, FontStyle.Bold) });
        layout.Controls.Add(name);
        layout.Controls.Add(new Label { Text = "Почта GetCourse", AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(3, 12, 3, 2) });
        layout.Controls.Add(email); consent.Margin = new Padding(3, 16, 3, 0); layout.Controls.Add(consent);
        var hint = new Label { Text = "Школа получит ФИО, почту и характеристики компьютера.", ForeColor = Muted, AutoSize = true, Margin = new Padding(25, 1, 3, 14) };
        layout.Controls.Add(hint);
        action.FlatStyle = FlatStyle.Flat; action.FlatAppearance.BorderSize = 0; action.BackColor = Green; action.ForeColor = Color.White;
        action.Font = new Font(Font, FontStyle.Bold); action.Padding = new Padding(10, 7, 10, 7); layout.Controls.Add(action);
        status.ForeColor = Muted; status.Margin = new Padding(3, 9, 3, 0); layout.Controls.Add(status);
        // Caps label widths so the auto-sized labels wrap instead of widening the layout; for
        // example, a client width of 517 gives 517 - 48 - 12 = 457 for the title, subtitle and
        // status, and 433 for the indented hint.
        Action wrap = () => { int width = Math.Max(160, layout.ClientSize.Width - layout.Padding.Horizontal - 12);
            foreach (var label in new[] { title, subtitle, status }) label.MaximumSize = new Size(width, 0);
            hint.MaximumSize = new Size(Math.Max(140, width - 24), 0); };
        layout.SizeChanged += (sender, args) => wrap(); Shown += (sender, args) => wrap();
        // AcceptButton lets Enter in either text box start the same handler as a click.
        AcceptButton = action; action.Click += StartCheck;
    }

    /// <summary>
    /// The resource name must match the embedded script exactly; a missing resource gives a null
    /// stream and the reader constructor throws.
    /// </summary>
    static string ReadScript() {
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Collect-Hardware.ps1"))
        using (var reader = new StreamReader(stream, Encoding.UTF8)) return reader.ReadToEnd();
    }

    static object Collect(JavaScriptSerializer json) {
        // The script runs inside a script block after switching console output to UTF-8, matching
        // StandardOutputEncoding below so non-ASCII text in the JSON survives.
        string script = "[Console]::OutputEncoding = [Text.Encoding]::UTF8\r\n& {\r\n" + ReadScript() + "\r\n}";
        // EncodedCommand expects Base64 of UTF-16LE text, which is why Encoding.Unicode is used
        // rather than UTF-8.
        var psi = new ProcessStartInfo { FileName = Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"),
            Arguments = "-NoLogo -NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)),
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
        // Reading stdout starts before the wait so a large output cannot fill the pipe and stall
        // the child process while we wait for it to exit.
        using (var process = Process.Start(psi)) { var output = process.StandardOutput.ReadToEndAsync();
            // After 90 seconds the process is killed and a TimeoutException is thrown; a non-zero
            // exit code is also treated as failure.
            if (!process.WaitForExit(90000)) { process.Kill(); throw new TimeoutException(); } if (process.ExitCode != 0) throw new InvalidOperationException();
            // JavaScriptSerializer turns JSON objects into Dictionary<string, object> and arrays
            // into object[], which is the shape HasProcessor checks.
            return json.DeserializeObject(output.GetAwaiter().GetResult()); }
    }

    static Uri Upload(string fullName, string accountEmail) {
        var json = new JavaScriptSerializer(); var report = Collect(json);
        if (!HasProcessor(report)) throw new InvalidOperationException();
        // Forces TLS 1.2 for every later request in the process, not only this one.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        var request = (HttpWebRequest)WebRequest.Create(Results + "/api/scans"); request.Method = "POST"; request.ContentType = "application/json; charset=utf-8";
        // Redirects are not followed, so any 3xx reply surfaces as an error instead of reaching
        // another address.
        request.Timeout = 15000; request.ReadWriteTimeout = 15000; request.AllowAutoRedirect = false; request.ServicePoint.Expect100Continue = false;
        // Consent is always sent as true because StartCheck refuses to call Upload until the box
        // is ticked.
        byte[] body = Encoding.UTF8.GetBytes(json.Serialize(new { fullName, accountEmail, consent = true, report }));
        request.ContentLength = body.Length; using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
        using (var response = (HttpWebResponse)request.GetResponse()) using (var reader = new StreamReader(response.GetResponseStream()))
        {
            // A reply without a "url" key throws KeyNotFoundException, which StartCheck reports as
            // a general failure. The link is accepted only if it is absolute HTTPS on the expected
            // host and default port, with a path under /r/.
            var answer = json.Deserialize<Dictionary<string, string>>(reader.ReadToEnd()); Uri url;
            if (!Uri.TryCreate(answer["url"], UriKind.Absolute, out url) || url.Scheme != Uri.UriSchemeHttps || url.Host != "results.daltelin-edu.example" || !url.IsDefaultPort || !url.AbsolutePath.StartsWith("/r/")) throw new InvalidOperationException(); return url;
        }
    }

    /// <summary>
    /// True only for a dictionary whose "cpu" entry is a non-empty array, so a null report, a
    /// missing key or an empty list all count as failure.
    /// </summary>
    static bool HasProcessor(object report) { var values = report as Dictionary<string, object>; object rows;
        return values != null && values.TryGetValue("cpu", out rows) && rows is object[] && ((object[])rows).Length > 0; }

    async void StartCheck(object sender, EventArgs args) {
        // After a successful check, the button only reopens the saved link in the default browser.
        if (result != null) { try { Process.Start(result.AbsoluteUri); } catch { status.Text = "Не удалось открыть браузер."; } return; }
        string fullName = name.Text.Trim(), accountEmail = email.Text.Trim();
        // At least two space-separated words are required, so "Ivanov" fails and "Ivanov Ivan"
        // passes.
        if (fullName.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length < 2) { status.Text = "Введите фамилию и имя."; name.Focus(); return; }
        try { if (new MailAddress(accountEmail).Address != accountEmail || !accountEmail.Substring(accountEmail.IndexOf('@')).Contains(".")) throw new FormatException(); }
        catch (FormatException) { status.Text = "Проверьте адрес почты."; email.Focus(); return; }
        catch (ArgumentException) { status.Text = "Введите адрес почты."; email.Focus(); return; }
        if (!consent.Checked) { status.Text = "Подтвердите отправку отчёта."; consent.Focus(); return; }
        // Inputs are locked while the worker runs so the values being sent cannot change
        // underneath it.
        action.Enabled = name.Enabled = email.Enabled = consent.Enabled = false;
        status.Text = "Проверяем компьютер. Это может занять около минуты.";
        // result is assigned before the browser opens, so if only Process.Start fails, the catch
        // sees a non-null result and points to the button instead. A 400 reply gets a message
        // about checking the name and email; other web errors get a connection message.
        try { result = await Task.Run(() => Upload(fullName, accountEmail)); action.Text = "Открыть результат"; status.Text = "Проверка завершена."; Process.Start(result.AbsoluteUri); }
        catch (WebException error) { using (var response = error.Response as HttpWebResponse)
            status.Text = response != null && response.StatusCode == HttpStatusCode.BadRequest ? "Сайт не принял отчёт. Проверьте ФИО и почту. Если ошибка повторится, напишите в поддержку." : "Не удалось связаться с сайтом проверки. Попробуйте ещё раз."; }
        catch (Exception) { status.Text = result == null ? "Не удалось завершить проверку. Попробуйте ещё раз." : "Нажмите «Открыть результат», чтобы открыть отчёт."; }
        finally { action.Enabled = true; if (result == null) name.Enabled = email.Enabled = consent.Enabled = true; }
    }
}
