/*
 * Drives the Scanner assembly from xUnit through reflection: Run calls its entry point with one
 * option and returns the exit code, and Check builds the Scanner form, fills its private fields,
 * clicks its button and pumps messages until the button is enabled again. The network tests reach
 * the results site through the default web proxy, which the unreachable-site test swaps and
 * restores in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

// Run through stubs/run, which links the stand-ins into the project's root and sets up the results site.
public class ScannerTests {
    /// <summary>
    /// Every test reaches members of this assembly by reflection, so a renamed private field or
    /// method fails at run time, not at compile time.
    /// </summary>
    static readonly Assembly Program = Assembly.Load("Scanner");
    /// <summary>
    /// Runs before each test and goes four levels up to the root, which also undoes the temp-folder
    /// move in CheckHardwareNeedsPowerShell.
    /// </summary>
    public ScannerTests() { Environment.CurrentDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."); }

    static int Run(string option) => (int)Program.EntryPoint.Invoke(null, new object[] { new[] { option } });
    static T Field<T>(Form form, string name) => (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    static string Status(Form form) => Field<Label>(form, "status").Text;

    // Fills the form as Main builds it, presses its button and waits until the check unlocks it again.
    static Form Check(string fullName, string accountEmail, bool consent) {
        var form = (Form)Activator.CreateInstance(Program.GetType("Scanner"), true); form.Show();
        Field<TextBox>(form, "name").Text = fullName; Field<TextBox>(form, "email").Text = accountEmail; Field<CheckBox>(form, "consent").Checked = consent;
        var action = Field<Button>(form, "action"); action.PerformClick();
        // DoEvents lets the form's handlers run on this thread between 20 ms sleeps; after two
        // minutes the loop stops waiting and returns the form as it is.
        for (var deadline = DateTime.Now.AddMinutes(2); !action.Enabled && DateTime.Now < deadline; Thread.Sleep(20)) Application.DoEvents();
        return form;
    }

    [Fact] public void SelfTestFindsTheScript() => Assert.Equal(0, Run("--self-test"));

    [Fact] public void CheckHardwareNeedsPowerShell() {
        Assert.Equal(0, Run("--check-hardware"));
        Environment.CurrentDirectory = Path.GetTempPath(); Assert.Equal(1, Run("--check-hardware"));
    }

    [Fact] public void ReportCountsOnlyWithAProcessorList() {
        var hasProcessor = Program.GetType("Scanner").GetMethod("HasProcessor", BindingFlags.NonPublic | BindingFlags.Static);
        // Only a non-empty cpu array counts; an empty array, a cpu object, a missing cpu and a
        // top-level array must give false.
        foreach (var report in new[] { "{\"cpu\":[{}]}", "{\"cpu\":[]}", "{\"cpu\":{}}", "{}", "[]" })
            Assert.Equal(report == "{\"cpu\":[{}]}", (bool)hasProcessor.Invoke(null, new[] { new JavaScriptSerializer().DeserializeObject(report) }));
    }

    [Fact] public void InputIsCheckedBeforeAnyScan() {
        Assert.Equal("Введите фамилию и имя.", Status(Check(" Иван ", "ivan@school.example", true)));
        Assert.Equal("Введите адрес почты.", Status(Check("Иванов Иван", " ", true)));
        Assert.Equal("Проверьте адрес почты.", Status(Check("Иванов Иван", "ivan@school", true)));
        Assert.Equal("Подтвердите отправку отчёта.", Status(Check("Иванов Иван", "ivan@school.example", false)));
    }

    [Fact] public void CheckSendsTheReportAndKeepsTheLink() {
        var form = Check("Иванов Иван", "ivan@school.example", true);
        Assert.Equal("Открыть результат", Field<Button>(form, "action").Text);
        // Fetches the kept link back through the default proxy to check what the site stored.
        using (var response = WebRequest.Create(Field<Uri>(form, "result")).GetResponse()) using (var reader = new StreamReader(response.GetResponseStream())) {
            var scan = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(reader.ReadToEnd());
            Assert.Equal("Иванов Иван", scan["fullName"]); Assert.Equal("ivan@school.example", scan["accountEmail"]);
            Assert.NotEmpty((object[])((Dictionary<string, object>)scan["report"])["cpu"]);
        }
    }

    [Fact] public void UnreachableSiteUnlocksTheInputs() {
        // Nothing is expected to listen on loopback port 1, so the request fails.
        var proxy = WebRequest.DefaultWebProxy; WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:1");
        try { var form = Check("Иванов Иван", "ivan@school.example", true);
            Assert.Equal("Не удалось связаться с сайтом проверки. Попробуйте ещё раз.", Status(form)); Assert.True(Field<TextBox>(form, "name").Enabled); }
        finally { WebRequest.DefaultWebProxy = proxy; }
    }
}
