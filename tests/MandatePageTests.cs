/*
 * Tests Mandate.aspx over HTTP against a site on port 8080, posting forms as a browser would and
 * reading grid rows back with regular expressions. The expected mandates come from
 * stubs/mandates.csv in the checkout. The stubs write executed mandates to run/stubs.log, and
 * their process id is on the first line of run/pids. Most tests start with a GET and a Submit
 * post, because that post is what fills the grid.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// Drives the page through the running site (run.sh test starts it) as a browser posts it.
public class MandatePageTests
{
    static readonly HttpClient Http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:8080/") };
    /// <summary>
    /// CallerFilePath gives this source file's path at compile time, so the checkout root is its
    /// folder's parent wherever the tests run.
    /// </summary>
    static readonly string Checkout = Path.GetDirectoryName(Here()) + "/..";
    /// <summary>
    /// Skip(1) drops the CSV header, and each row splits into ApplicationNo, MerchantRequestId and
    /// stage, the same order the row text is built in.
    /// </summary>
    static readonly List<string[]> Mandates = File.ReadAllLines(Checkout + "/stubs/mandates.csv").Skip(1).Select(line => line.Split(',')).ToList();

    static string Here([CallerFilePath] string file = "") => file;

    /// <summary>
    /// Each match pairs a checkbox name with the three labels that follow it. Singleline lets .*?
    /// cross line breaks, and the lazy quantifiers stop a match from running into the next row. A
    /// box counts as ticked when its tag contains "checked".
    /// </summary>
    static List<(string Box, bool Ticked, string ApplicationNo, string MerchantRequestId, int Stage)> Rows(string page) => Regex.Matches(page,
            "name=\"([^\"]*CheckBox1)\"([^>]*)>.*?Label1[^>]*>([^<]*)<.*?Label2[^>]*>([^<]*)<.*?Label321[^>]*>([^<]*)<", RegexOptions.Singleline)
        .Cast<Match>().Select(m => (m.Groups[1].Value, m.Groups[2].Value.Contains("checked"), m.Groups[3].Value, m.Groups[4].Value, int.Parse(m.Groups[5].Value)))
        .ToList();

    // Posts the form as a browser does: hidden fields, the text box and the ticked boxes of the page,
    // then the given fields; a null value leaves a field out.
    static string Post(string page, params (string Name, string Value)[] fields)
    {
        var form = Regex.Matches(page, "<input type=\"hidden\" name=\"(\\w+)\" id=\"\\w+\" value=\"([^\"]*)\"").Cast<Match>()
            .ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
        // The text box has value before name, unlike the hidden fields, so it needs its own
        // pattern.
        form["TextBox4"] = WebUtility.HtmlDecode(Regex.Match(page, "value=\"([^\"]*)\" name=\"TextBox4\"").Groups[1].Value);
        foreach (var row in Rows(page).Where(row => row.Ticked)) form[row.Box] = "on";
        // The given fields are applied last, so they override any value copied from the page.
        foreach (var field in fields) form[field.Name] = field.Value;
        var content = new FormUrlEncodedContent(form.Where(field => field.Value != null));
        return Http.PostAsync("Mandate.aspx", content).Result.Content.ReadAsStringAsync().Result;
    }

    static string Get(string path = "Mandate.aspx") => Http.GetStringAsync(path).Result;

    /// <summary>
    /// Posting btnSubmit stands in for the click that the page's ready script fires.
    /// </summary>
    static string List() => Post(Get(), ("btnSubmit", "Submit"));

    [Fact]
    public void PageShowsTheFormAndLoadsJQueryToBindTheGrid()
    {
        var page = Get();

        foreach (var name in new[] { "TextBox4", "Button5", "btnSubmit", "Btnstn" })
            Assert.Contains($"name=\"{name}\"", page);
        Assert.Contains("$(document).ready(function () { $('[id*=btnSubmit]').click(); });", page);
        var jquery = Regex.Match(page, "<script src=\"([^\"]*jquery[^\"]*)\"").Groups[1].Value;
        Assert.Contains("jQuery", Get(jquery));
    }

    [Fact]
    public void SubmitListsEveryMandate()
    {
        Assert.Equal(Mandates.Select(m => string.Join(",", m)),
            Rows(List()).Select(row => $"{row.ApplicationNo},{row.MerchantRequestId},{row.Stage}"));
    }

    [Fact]
    public void SearchShowsOnlyTheGivenMerchantRequestIds()
    {
        // Spaces around the comma test that the search trims ids. Picking rows 1 and 3 means row 2
        // must drop out.
        var ids = new[] { Mandates[1][1], Mandates[3][1] };

        var page = Post(List(), ("TextBox4", string.Join(" , ", ids)), ("Button5", "Search"));
        Assert.Equal(ids, Rows(page).Select(row => row.MerchantRequestId));

        Assert.Empty(Rows(Post(page, ("TextBox4", "NO-SUCH-ID"), ("Button5", "Search"))));
    }

    [Fact]
    public void SearchTellsTheUserWhenTheDatabaseIsDown()
    {
        var listed = List();
        var pids = Checkout + "/run/pids";
        // Killing the first pid in run/pids stops the stubs, so the list can't be loaded.
        Process.Start("kill", File.ReadLines(pids).First()).WaitForExit();
        try
        {
            var page = Post(listed, ("TextBox4", Mandates[1][1]), ("Button5", "Search"));
            Assert.Contains("alert('The mandate list could not be loaded.');", page);
        }
        finally
        {
            // Starts the stand-ins again as run.sh does, in their place in run/pids, and waits until the page lists the mandates.
            var start = new ProcessStartInfo("bash", "-c 'dotnet run/stubs/Stubs.dll >> run/stubs.log 2>&1 & sed -i \"1s/.*/$!/\" run/pids'") { WorkingDirectory = Checkout };
            Process.Start(start).WaitForExit();
            // Polls up to 60 times, a second apart, until the restarted stubs return rows, so
            // later tests see a full grid.
            for (var tries = 0; tries < 60 && Rows(List()).Count == 0; tries++) Thread.Sleep(1000);
        }
    }

    [Fact]
    public void HeaderBoxTicksAndClearsEveryRow()
    {
        const string header = "GridView5$ctl01$chkboxSelectAll";

        var page = Post(List(), ("__EVENTTARGET", header), (header, "on"));
        Assert.Equal(Mandates.Count, Rows(page).Count(row => row.Ticked));

        // Leaving the header box out, as a browser does for an unticked box, must clear every row.
        page = Post(page, ("__EVENTTARGET", header), (header, null));
        Assert.Equal(Mandates.Count, Rows(page).Count);
        Assert.DoesNotContain(Rows(page), row => row.Ticked);
    }

    [Fact]
    public void ExecuteSendsTheTickedMandatesBelowStageNine()
    {
        var listed = List();
        var rows = Rows(listed);
        var below = rows.Where(row => row.Stage < 9).Take(2).ToList();
        // One row at stage 9 or above is ticked as well; the log check proves it is not executed.
        var ticked = below.Append(rows.First(row => row.Stage >= 9)).ToList();
        var page = Post(listed, ("TextBox4", string.Join(",", ticked.Select(row => row.MerchantRequestId))), ("Button5", "Search"));
        var log = Checkout + "/run/stubs.log";
        // Counting the log lines first lets the check look only at lines this post appends.
        var before = File.ReadAllLines(log).Length;

        // Ticks every row the search returned, which are the three chosen ones.
        page = Post(page, new[] { ("Btnstn", "Execute") }.Concat(Rows(page).Select(row => (row.Box, "on"))).ToArray());

        Assert.Equal(below.Select(row => $"executed ApplicationNo={row.ApplicationNo} MerchantRequestId={row.MerchantRequestId}"),
            File.ReadAllLines(log).Skip(before));
        Assert.Contains("<input type=\"text\" name=\"TextBox4\"", page);
        Assert.Equal(Mandates.Count, Rows(page).Count);
    }
}
