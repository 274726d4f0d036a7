using System;
using System.Windows.Forms;

using DPFP;
using DPFP.Processing;

namespace UAREUManager
{
  /// <summary>
  /// What the enrollment and identification dialogs share: the fingerprint reader, started each time
  /// the dialog opens and stopped when it closes, a status line and Cancel. Where the reader cannot
  /// start, or the SDK refuses, the SDK's message goes to AppData.LastErrorString and the dialog
  /// closes with Abort.
  /// </summary>
  public abstract class ReaderForm : Form, DPFP.Capture.EventHandler
  {
    protected AppData _AppData;
    protected Label Status = new Label();
    protected FlowLayoutPanel Buttons = new FlowLayoutPanel();
    private DPFP.Capture.Capture _Reader = new DPFP.Capture.Capture();

    protected ReaderForm(AppData data, string title)
    {
      _AppData = data;
      _Reader.EventHandler = this;
      Text = title;
      StartPosition = FormStartPosition.CenterScreen;
      Status.Dock = DockStyle.Bottom;
      Buttons.Dock = DockStyle.Bottom;
      Buttons.AutoSize = true;
      Buttons.FlowDirection = FlowDirection.RightToLeft;
      Button cancel = new Button();
      cancel.Text = "Cancel";
      cancel.DialogResult = DialogResult.Cancel;
      CancelButton = cancel;
      Buttons.Controls.Add(cancel);
      Controls.Add(Status);
      Controls.Add(Buttons);
    }

    /// <summary>Starts the dialog afresh, each time it opens.</summary>
    protected abstract void Start();

    /// <summary>One reading, on the dialog's thread.</summary>
    protected abstract void Process(FeatureSet features);

    protected void Fail(DPFP.Error.SDKException ex)
    {
      _AppData.LastErrorString = ex.Message;
      DialogResult = DialogResult.Abort;
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
      base.OnVisibleChanged(e);
      if (!Visible)
      {
        _Reader.StopCapture();
        return;
      }
      DialogResult = DialogResult.None;
      _AppData.LastErrorString = null;
      Start();
      try { _Reader.StartCapture(); }
      catch (DPFP.Error.SDKException ex) { Fail(ex); }
    }

    public void OnComplete(object Capture, string ReaderSerialNumber, Sample Sample)
    {
      BeginInvoke(new MethodInvoker(delegate
      {
        if (Visible && DialogResult == DialogResult.None)
          Process(new FeatureExtraction().CreateFeatureSet(Sample));
      }));
    }
  }
}
