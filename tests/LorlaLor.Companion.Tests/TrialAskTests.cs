/*
 * Tests the trial week's checklist window, the daily asks and the first-rules dialog, all run on
 * the UI thread through On. Hooks runs one poll of TrialAskController, reports what it opened and
 * closes it again. Calling it twice in a row therefore shows whether a prompt is claimed only once
 * per day. Mission days are set through StubApi and fetched with TzApi.FetchBrandAsync, or set
 * directly with DeskEntitlement.Set, and each case starts from a fresh TrialWeekState. The last
 * test drives a real desk and answers the first-rules dialog from a timer.
 */
using System.Reflection;
using static LorlaLor.Companion.Tests.Ui;

namespace LorlaLor.Companion.Tests;

// The trial week's checklist and asks beside the desk, and a first strategy added on this PC.
[Collection("StubApi")]
public class TrialAskTests
{
    /// <summary>
    /// Reads a public property by name through reflection, for panel types the tests only know by
    /// name. A missing property fails with a NullReferenceException.
    /// </summary>
    private static object Prop(object o, string name) => o.GetType().GetProperty(name)!.GetValue(o);

    // The API calls run off this thread, so none of their continuations wait on it.
    private static T Sync<T>(Func<Task<T>> call) => Task.Run(call).GetAwaiter().GetResult();

    // What one poll's hooks open beside the desk: the checklist, the ask's heading, or nothing.
    private static string Hooks(Form hud, AccountStore account)
    {
        TrialAskController.MaybeShowChecklist(hud, account, null, null, null, null, null);
        TrialAskController.MaybeScheduledAsk(hud, account);
        var ask = Application.OpenForms.OfType<ResetYourselfForm>().FirstOrDefault(f => f.Visible);
        // The checklist takes precedence when both are open. Otherwise the ask's first control
        // text is used as its heading, and an empty string means nothing opened.
        var shown = Week1ChecklistForm.IsActive ? "checklist" : ask?.Controls[0].Text ?? "";
        // Both windows are closed so the next call reports only what its own poll opens.
        Week1ChecklistForm.CloseActive();
        ResetYourselfForm.CloseActive();
        return shown;
    }

    [Fact]
    public void EachMissionDayOpensItsPromptOnceADayAndZenNone() => On(() =>
    {
        StubAccount trader = Sync(() => StubApi.NewAccountAsync());
        using var hud = new Form();
        hud.Show();
        var seen = new List<string>();
        foreach (var day in new[] { 1, 4, 5, 6, 7, 8 })
        {
            // The brand is fetched again after the day changes, so the hooks see the new mission
            // day.
            Sync(async () => { await StubApi.SetMissionDayAsync(trader.Email, day); return await TzApi.FetchBrandAsync(trader.Store); });
            // A fresh state each day clears the daily claims, so that day's first poll can show
            // again.
            TrialWeekStore.Save(new TrialWeekState());
            seen.Add(day + ": " + Hooks(hud, trader.Store) + " / " + Hooks(hud, trader.Store));
        }
        // Days 1 and 4 open the checklist. From day 5 the ask counts the days left, then shows
        // LAST DAY on day 7 and MISSION OVER on day 8. The empty text after each slash shows that
        // a second poll on the same day opens nothing.
        Assert.Equal(new[] { "1: checklist / ", "4: checklist / ", "5: 3 DAYS LEFT / ", "6: 2 DAYS LEFT / ", "7: LAST DAY / ", "8: MISSION OVER / " }, seen);

        // A Zen entitlement opens nothing even on day 7, and no hard-ask day is recorded.
        DeskEntitlement.Set(linked: true, isTrial: false, isZen: true, missionDay: 7);
        TrialWeekStore.Save(new TrialWeekState());
        Assert.Equal("", Hooks(hud, trader.Store));
        Assert.Equal("", TrialWeekStore.Load().HardAskDay);
    });

    [Fact]
    public void TheChecklistFollowsTheWeeksStepsAndGoesOnceTheyAreDone() => On(() =>
    {
        DeskEntitlement.Set(linked: true, isTrial: true, isZen: false, missionDay: 2);
        // Two steps are already done, and the checklist has already been shown today, so only the
        // tapped open below can bring it up.
        TrialWeekStore.Save(new TrialWeekState { DockDone = true, ShotDone = true, ChecklistShownDay = DateTime.Now.ToString("yyyy-MM-dd") });
        using var hud = new Form();
        hud.Show();
        // A tapped chip opens it even after today's automatic show.
        TrialAskController.OpenChecklist(hud, new AccountStore(), null, null, null, null, null);
        var list = Application.OpenForms.OfType<Week1ChecklistForm>().Single(f => f.Visible);
        // Builds one line from each GiftStepPanel's title and done flag, followed by the last
        // label's counter text.
        string Steps() => string.Join(", ", All(list).Where(c => c.GetType().Name == "GiftStepPanel")
            .Select(p => Prop(p, "Title") + ((bool)Prop(p, "Done") ? " done" : ""))) + " · " + All(list).OfType<Label>().Last().Text;
        Assert.Equal("Open your chart done, Sign in + add a rule, Take a chart shot done, Log a trade · 2 / 4 done", Steps());

        TrialWeekStore.MarkLogTrade(null);
        // The open checklist updates in place once the log-trade step is marked.
        Assert.Equal("Open your chart done, Sign in + add a rule, Take a chart shot done, Log a trade done · 3 / 4 done", Steps());

        // With rules marked as well, all four steps are done, so opening the checklist again shows
        // nothing.
        TrialWeekStore.MarkRules(null);
        Week1ChecklistForm.CloseActive();
        TrialAskController.OpenChecklist(hud, new AccountStore(), null, null, null, null, null);
        Assert.False(Week1ChecklistForm.IsActive);
    });

    [Fact]
    public void ANewAccountAddsItsFirstRulesOnThisPcAndTheDeskShowsThem()
    {
        StubAccount trader = Sync(() => StubApi.NewAccountAsync());
        trader.Store.Save();
        HudPlacement.Save(HudPlacement.DefaultAnchor(), false, true, 0, 0, true, true, false, false, true);
        TrialWeekStore.Save(new TrialWeekState());
        On(() =>
        {
            var hud = Desk();
            var asked = 0;
            // Types the rules into the first dialog and leaves any later one for later.
            using var typist = new System.Windows.Forms.Timer { Interval = 100 };
            // On each tick the timer answers a visible FirstRuleForm, if there is one. It types
            // the rules into the first dialog and presses SAVE RULES, and presses LATER on any
            // later dialog.
            typist.Tick += (_, _) =>
            {
                if (Application.OpenForms.OfType<FirstRuleForm>().FirstOrDefault(f => f.Visible) is not { } form) return;
                // Three lines, one a repeat of another in different case. The desk ends up with
                // two upper-cased toggles, so the repeat is merged.
                if (++asked == 1) All(form).OfType<TextBox>().Single(t => t.Multiline).Text = "wait for the close\r\nRetest\r\nretest";
                Click(All(form).OfType<BrandButton>().Single(b => b.Label == (asked == 1 ? "SAVE RULES" : "LATER")));
            };
            try
            {
                typist.Start();
                // Mission day 1: the first poll opens the checklist, and its rules step opens the dialog.
                Assert.True(PumpUntil(() => Week1ChecklistForm.IsActive, 15000));
                var list = Application.OpenForms.OfType<Week1ChecklistForm>().Single(f => f.Visible);
                Click(All(list).Single(c => c.GetType().Name == "GiftStepPanel" && (string)Prop(c, "Title") == "Sign in + add a rule"));
                Assert.True(PumpUntil(() => All(hud).OfType<RuleToggle>().Any(), 15000));
                Assert.Equal(new[] { "WAIT FOR THE CLOSE", "RETEST" }, All(hud).OfType<RuleToggle>().Select(t => t.Text));

                // With a strategy, adding rules goes to the browser.
                typeof(HudForm).GetMethod("OpenDeskRules", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(hud, null);
                PumpUntil(() => false, 500);
                Assert.Equal(1, asked);
            }
            finally
            {
                Exit(hud);
                // The saved account file is removed so it does not carry into later tests.
                File.Delete(AccountStore.FilePath);
            }
        });
    }
}
