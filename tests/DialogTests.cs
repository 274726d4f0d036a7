/*
 * Drives the enrollment and identification dialogs through FPManager with no person present. Touch
 * writes prints as files into a reader folder for each test, named by DPFP_READER. Press clicks
 * the open dialog's buttons from a timer while the job runs. Tests run one at a time because they
 * share that environment variable and the application's open forms.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using UAREUManager;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class DialogTests : IDisposable
{
  readonly string reader = Path.Combine(Path.GetTempPath(), "dpfp-reader-" + Guid.NewGuid());
  readonly FPManager manager = new FPManager(10, 10, 2);
  int touches;

  public DialogTests()
  {
    Directory.CreateDirectory(reader);
    Environment.SetEnvironmentVariable("DPFP_READER", reader);
  }

  public void Dispose()
  {
    Directory.Delete(reader, true);
  }

  // One file in the reader's folder a touch, taken in name order.
  void Touch(params string[] prints)
  {
    foreach (string print in prints)
      File.WriteAllText(Path.Combine(reader, (touches++).ToString("D4")), print);
  }

  // Presses the open dialog's OK once it is enabled, and its Cancel after that many ticks of 50 ms.
  static T Press<T>(int ticks, Func<T> job)
  {
    using (Timer timer = new Timer())
    {
      timer.Interval = 50;
      timer.Tick += delegate
      {
        ticks--;
        foreach (Form form in Application.OpenForms)
        {
          // Press(0) makes the first tick pick Cancel, and Press(200) picks OK for about 10
          // seconds. The identification dialog sets no AcceptButton, so it is left to close itself
          // until Cancel is due.
          Button button = (Button)(ticks > 0 ? form.AcceptButton : form.CancelButton);
          if (form.Visible && button != null && button.Enabled)
          {
            timer.Stop();
            button.PerformClick();
            break;
          }
        }
      };
      timer.Start();
      return job();
    }
  }

  void EnrollAlice()
  {
    Touch("alice 1", "alice 2");
    // MinFingers is 2, so OK is enabled only after both touches are stored.
    Assert.Equal(0, Press(200, () => manager.Enroll("alice")));
  }

  [Fact]
  public void Enroll_AddsTheUserWithTheFingersTouched()
  {
    EnrollAlice();
    Assert.Equal("7 10", manager.FingerPositionsForUser("alice"));
  }

  [Fact]
  public void Identify_FindsTheUserFromOneOrMorePrints()
  {
    EnrollAlice();
    Touch("alice 2");
    Assert.Equal("alice", Press(200, () => manager.Identify(1)));
    Touch("alice 1", "alice 2");
    Assert.Equal("alice", Press(200, () => manager.Identify(2)));
    Assert.Equal(0, manager.LastError);
  }

  [Fact]
  public void Identify_UnknownPrintOrTwoUsers_FindsNoOne()
  {
    EnrollAlice();
    Touch("nobody");
    Assert.Null(Press(200, () => manager.Identify(1)));
    Assert.Equal(-9003, manager.LastError);

    Assert.Equal(0, manager.AddUserTemplate("bob", new MemoryStream(Encoding.UTF8.GetBytes("bob 1")), 1));
    Touch("alice 1", "bob 1");
    Assert.Null(Press(200, () => manager.Identify(2)));
    Assert.Equal(-9003, manager.LastError);
  }

  [Fact]
  public void Enroll_RefusesAPrintOfAnotherUser()
  {
    EnrollAlice();
    // The stored alice print is refused without using up a finger, so bob's two prints still land
    // on positions 7 and 10.
    Touch("alice 1", "bob 1", "bob 2");
    Assert.Equal(0, Press(200, () => manager.Enroll("bob")));
    Assert.Equal("7 10", manager.FingerPositionsForUser("bob"));
    Assert.Equal("bob 1", Encoding.UTF8.GetString(manager.SerializeTemplate("bob", 7)));
  }

  [Fact]
  public void Enroll_ExistingUserCancelAndNoReader_AddNoOne()
  {
    EnrollAlice();
    Assert.Equal(1, Press(0, () => manager.Enroll("alice")));
    Assert.Equal(-9012, manager.LastError);

    Assert.Equal(-9014, Press(0, () => manager.Enroll("carol")));
    Assert.Equal(-1, manager.UserPrintCount("carol"));

    // StartCapture throws for a folder that does not exist, so the dialog aborts and the SDK's
    // message about the reader goes to LastErrorString.
    Environment.SetEnvironmentVariable("DPFP_READER", reader + "-missing");
    Assert.Equal(-9006, Press(200, () => manager.Enroll("carol")));
    Assert.Contains("reader", manager.LastErrorString);
    Assert.Equal(-1, manager.UserPrintCount("carol"));
  }
}
