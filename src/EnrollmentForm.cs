/*
 * Runs one enrollment session in a dialog. Each reading arrives from ReaderForm as a feature set,
 * becomes a one-reading template and is stored for the finger selected in the list, and the
 * selection then moves on to a finger without one. Start resets the session each time the dialog
 * opens. OK builds a User from the session's templates and adds it to AppData's users.
 */
using System.Collections.Generic;
using System.Windows.Forms;

using DPFP;
using DPFP.Error;
using DPFP.ID;

namespace UAREUManager
{
  /// <summary>
  /// Enrolls the new user in AppData.CurrentUserID: one reading for each finger, taken for the finger
  /// selected. OK adds the user with the session's templates once MinFingers fingers are done.
  /// </summary>
  public class EnrollmentForm : ReaderForm
  {
    /// <summary>
    /// Filled in the list box's order, so the box's SelectedIndex indexes this list.
    /// </summary>
    private List<FingerPosition> _Positions = new List<FingerPosition>();
    private Dictionary<FingerPosition, Template> _Templates = new Dictionary<FingerPosition, Template>();
    private ListBox _Fingers = new ListBox();
    private Label _User = new Label();
    private Button _OK = new Button();
    private bool _TemplateAdded;

    public EnrollmentForm(AppData data) : base(data, "Enrollment")
    {
      foreach (KeyValuePair<FingerPosition, string> finger in new Fingers())
      {
        _Positions.Add(finger.Key);
        _Fingers.Items.Add(finger.Value);
      }
      _Fingers.Dock = DockStyle.Fill;
      _User.Dock = DockStyle.Top;
      _OK.Text = "OK";
      _OK.Click += delegate { Accept(); };
      AcceptButton = _OK;
      Buttons.Controls.Add(_OK);
      Controls.Add(_User);
      Controls.Add(_Fingers);
      // Docking is laid out from the back of the z-order, so bringing the Fill list to the front
      // lets it take only the space the label and the button bar leave.
      _Fingers.BringToFront();
    }

    public bool getTemplateAdded()
    {
      return _TemplateAdded;
    }

    protected override void Start()
    {
      _Templates.Clear();
      _TemplateAdded = false;
      _User.Text = "User: " + _AppData.CurrentUserID;
      _Fingers.SelectedIndex = 0;
      ActiveControl = _Fingers;
      _OK.Enabled = _AppData.MinFingers <= 0;
      Status.Text = "Touch the reader with the selected finger.";
    }

    protected override void Process(FeatureSet features)
    {
      FingerPosition finger = _Positions[_Fingers.SelectedIndex];
      // One bit per position: RightThumb (1) gives 1, and LeftIndex (7) gives 1 << 6 = 64.
      int bit = 1 << ((int)finger - 1);
      DPFP.Processing.Enrollment enrollment = new DPFP.Processing.Enrollment();
      enrollment.AddFeatures(features);

      // A refused reading leaves the selection where it was, so the next touch goes to the same
      // finger.
      if ((_AppData.EnrolledFingersMask & bit) != 0)
        Status.Text = _Fingers.Text + " is done already.";
      else if (_Templates.Count >= _AppData.MaxFingers)
        Status.Text = "No more than " + _AppData.MaxFingers + " fingers.";
      else if (new Identification(ref _AppData._Users).Identify(enrollment.Template).Count > 0)
        Status.Text = "This print is enrolled already.";
      else
      {
        _Templates.Add(finger, enrollment.Template);
        _AppData.EnrolledFingersMask |= bit;
        Status.Text = _Fingers.Text + " done.";
        // Looks at the following fingers and wraps past the end: with 10 positions and index 9
        // selected, i = 1 gives 0. If every finger is done, the selection stays.
        for (int i = 1; i < _Positions.Count; i++)
        {
          int next = (_Fingers.SelectedIndex + i) % _Positions.Count;
          if (!_Templates.ContainsKey(_Positions[next]))
          {
            _Fingers.SelectedIndex = next;
            break;
          }
        }
        _OK.Enabled = _Templates.Count >= _AppData.MinFingers;
      }
    }

    private void Accept()
    {
      try
      {
        User user = new User(_AppData.CurrentUserID.ToString());
        foreach (KeyValuePair<FingerPosition, Template> done in _Templates)
          user.AddTemplate(done.Value, done.Key);
        _AppData._Users.AddUser(ref user);
        _AppData.Update();
        // Set only after AddUser succeeds. An SDKException, such as a full collection, leaves it
        // false and closes the dialog with Abort through Fail.
        _TemplateAdded = true;
        DialogResult = DialogResult.OK;
      }
      catch (SDKException ex)
      { Fail(ex); }
    }
  }
}
