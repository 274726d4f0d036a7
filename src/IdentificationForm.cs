using System.Windows.Forms;

using DPFP;
using DPFP.ID;

namespace UAREUManager
{
  /// <summary>
  /// Identifies a person from AppData.IdentifierFingerCount readings that all match one stored user:
  /// that user's ID goes to AppData.CurrentUserID. A reading that matches no one, or another user
  /// than the earlier ones, ends it with IDFound false.
  /// </summary>
  public class IdentificationForm : ReaderForm
  {
    public bool IDFound;
    private int _Readings;
    private UserID _Found;

    public IdentificationForm(AppData data) : base(data, "Identification")
    {
      Height = 100;
    }

    protected override void Start()
    {
      IDFound = false;
      _Readings = 0;
      _Found = null;
      Status.Text = "Touch the reader. Prints wanted: " + _AppData.IdentifierFingerCount;
    }

    protected override void Process(FeatureSet features)
    {
      DPFP.Verification.Verification verifier = new DPFP.Verification.Verification();
      UserID match = null;
      foreach (User user in _AppData._Users)
        foreach (FingerPosition finger in user.FingerPositions)
          if (verifier.Verify(features, user.Template(finger)))
            match = user.ID;

      if (match == null || (_Found != null && !match.Equals(_Found)))
      {
        DialogResult = DialogResult.No;
        return;
      }
      _Found = match;
      if (++_Readings < _AppData.IdentifierFingerCount)
      {
        Status.Text = _Readings + " of " + _AppData.IdentifierFingerCount + " prints match; touch again.";
        return;
      }
      _AppData.CurrentUserID = match;
      IDFound = true;
      DialogResult = DialogResult.OK;
    }
  }
}
