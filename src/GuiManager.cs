/*
 * Wraps a fingerprint user collection in a COM-visible manager that returns status values and
 * records the latest error code and text for callers to read afterwards. FPManager owns one
 * AppData, which holds the user collection, and passes it to the enrollment and identification
 * dialogs. Values such as CurrentUserID and LastErrorString travel through that shared AppData and
 * are read back after each dialog closes. Most operations clear the error fields first, then set a
 * negative code on failure: -9005 for SDK exceptions and -9007 for any other exception.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

using System.Runtime.InteropServices;
using System.Windows.Forms;

using DPFP;
using DPFP.ID;
using DPFP.Verification;

namespace UAREUManager
{

  /// <summary>
  /// Exposed to COM so that non-.NET hosts can create it and call its methods.
  /// </summary>
  [ComVisible(true), Serializable()]
  public sealed class FPManager
  {
    #region Private Members

    private AppData _AppData = null;    
    private EnrollmentForm _Enroller = null;            // handle to ENROLL form
    private IdentificationForm _Identifier = null;      // handle to IDENTIFY form

    /// <summary>
    /// Zero means the last call succeeded; the methods below set negative codes, and HasError tests
    /// this value.
    /// </summary>
    public int _LastError = 0;
    public string _LastErrorString;

    /// <summary>
    /// Builds a report of message, source, stack trace and target site, with each section starting
    /// on a carriage return.
    /// </summary>
    private void handleException(Exception ex)
    {
        _LastError = -9007;
        _LastErrorString = "\rMESSAGE: ";
        _LastErrorString += ex.Message;
        _LastErrorString += "\rSOURCE: ";
        _LastErrorString += ex.Source;
        _LastErrorString += "\rSTACKTRACE: ";
        _LastErrorString += ex.StackTrace;
        _LastErrorString += "\rTARGETSITE: ";
        _LastErrorString += ex.TargetSite.ToString();
    }


    private void handleSDKException(DPFP.Error.SDKException ex)
    {
        _LastErrorString = ex.ToString();
        _LastError = -9005;
    }


    #endregion
    #region public members
    
    public int LastError
    {
        get { return _LastError; }
    }
    public string LastErrorString
    {
        get { return _LastErrorString; }
    }
    #endregion


    public delegate void WriteLog(string data);

    /// <summary>
    /// The dialogs are built once here and reused by every Enroll and Identify call. If
    /// construction throws, the exception is stored in the error fields rather than rethrown, so
    /// callers should check HasError after creating the manager.
    /// </summary>
    public FPManager(uint MaxUsers, int MaxFingers, int MinFingers)
    {
        try
        {
            _AppData = new AppData(MaxUsers, MaxFingers, MinFingers);
            // Runs whenever AppData.Update raises OnChange. Passing false keeps the handler from
            // calling Update again, so the event cannot recurse.
            _AppData.OnChange += delegate() { ExchangeData(false); };
            
            _Enroller = new EnrollmentForm(_AppData);   // create ENROLLMENT window
            _Identifier = new IdentificationForm(_AppData);   // create IDENTIFICATION window

            ExchangeData(false);

        }
        catch (Exception ex)
        { handleException(ex); }
    }

    /// <summary>
    /// With true, calls AppData.Update, which raises OnChange; with false, nothing happens.
    /// </summary>
    private void ExchangeData(bool read)
    {
        if(read) _AppData.Update();
    }

    /// <summary>
    /// Returns the user's finger positions as integers separated by spaces. Returns null with -9003
    /// for an unknown user, or null after a caught exception.
    /// </summary>
    public string FingerPositionsForUser(string UserID)
    {
        _LastError = 0;
        _LastErrorString = null;

        try
        {
            StringBuilder sb = new StringBuilder();

            if (!_AppData._Users.UserExists(new UserID(UserID)))
            {
                _LastError = -9003;
                _LastErrorString = "";
                return (null);
            }

            User ThisUser = _AppData._Users[new UserID(UserID)];
            for (int i = 0; i < ThisUser.FingerPositions.Count; i++)
            {
                // The "g" format with the invariant culture writes the enum's numeric value. For
                // example, positions with values 1 and 6 give "1 6" once the trailing space is
                // removed.
                sb.Append(((int)ThisUser.FingerPositions[i]).ToString("g", System.Globalization.CultureInfo.InvariantCulture));
                sb.Append(" ");
            }
            // Only strips the trailing space when one was written, so a user with no fingers
            // yields an empty string.
            if(ThisUser.FingerPositions.Count > 0)
            sb.Remove(sb.Length - 1, 1);
            return (sb.ToString());
        }
        catch (DPFP.Error.SDKException ex)
        { handleSDKException(ex); }
        catch (Exception ex)
        { handleException(ex); }

        return(null);
    }

    /// <summary>
    /// Parses the template, then rejects it with -9008 if the user already has that finger slot, or
    /// with -9009 if it matches anyone already enrolled. Only then does it add the template.
    /// Returns the final _LastError, so 0 means stored.
    /// </summary>
    public int AddUserTemplate(string strID, MemoryStream ms, int position)
    {
        User _User = null;
        _LastError = 0;
        _LastErrorString = null;
        bool NEW_USER = false;
        try
        {

            // An empty collection needs no lookup; the user must be new.
            if (_AppData._Users.Count == 0)
            {
                _User = new DPFP.ID.User(strID);
                NEW_USER = true;
            }
            else if (_AppData._Users.UserExists(new DPFP.ID.UserID(strID)))
            {
                _User = _AppData._Users[new DPFP.ID.UserID(strID)];
            }
            else
            {
                _User = new DPFP.ID.User(strID);
                NEW_USER = true;
            }


            DPFP.Template _temp = new DPFP.Template(ms);
            if (_User.TemplateExists((FingerPosition)position))
            {
                _User = null;
                _LastError = -9008;
                _LastErrorString = "";
                return(_LastError);
            }

            // Checks the new print against the whole collection. A new user is not in the
            // collection yet, so only other users' prints can match.
            DPFP.ID.Identification _ID = new Identification(ref _AppData._Users);

            DPFP.ID.CandidateIDList IDList = _ID.Identify(_temp);
            if (IDList.Count > 0)
            {
                _LastError = -9009;
                _LastErrorString = "";
                _User = null;
                return (_LastError);
            }
            IDList = null;
            _ID = null;

            // The template is added before a new user joins the collection, so the collection
            // receives the user with at least one template.
            _User.AddTemplate(_temp, (FingerPosition)position);

            if (NEW_USER)
            {
                _AppData._Users.AddUser(ref _User);
            }
   
            ExchangeData(true);
            _User = null;
        }
        catch (DPFP.Error.SDKException ex)
        { handleSDKException(ex); }
        catch (Exception ex)
        { handleException(ex); }

        return (_LastError);
    }
    /// <summary>
    /// Returns -1 with -9003 for an unknown user, and 1 otherwise. A caught exception also returns
    /// 1, so callers need HasError to tell it apart from success.
    /// </summary>
    public int DeleteUser(string UserID)
    {
        _LastError = 0;
        _LastErrorString = null;
        try
        {
            if (!_AppData._Users.UserExists(new DPFP.ID.UserID(UserID)))
            {
                _LastError = -9003;
                _LastErrorString = "";
                return (-1);
            }
            DPFP.ID.User _theUser;
            DPFP.ID.UserID _UID = new DPFP.ID.UserID(UserID);

            _theUser = _AppData._Users[_UID];

            if (_theUser != null)
            {
                _AppData._Users.RemoveUser(_UID);
            }
            else
            {
                _LastErrorString = "";
                _LastError = -9004;
            }
        }
        catch (DPFP.Error.SDKException ex)
        { handleSDKException(ex); }
        catch (Exception ex)
        { handleException(ex); }

        return (1);
    }

    /// <summary>
    /// Returns 1 when users were cleared, and 0 when the collection was already empty or an
    /// exception was caught.
    /// </summary>
    public int DeleteAllUsers()
    {
        _LastError = 0;
        _LastErrorString = null;
        try
        {

            if (_AppData._Users.Count > 0)
            {
                _AppData._Users.ClearUsers();
                return (1);
            }
        }
        catch (DPFP.Error.SDKException ex)
        { handleSDKException(ex); }
        catch (Exception ex)
        { handleException(ex); }

        return (0);
    }
   
    /// <summary>
    /// Refuses an existing ID with -9012 but returns 1 in that case. Otherwise returns _LastError:
    /// 0 on success, -9014 on cancel, or -9006 when no template was added and AppData carries error
    /// text.
    /// </summary>
    public int Enroll(string UserName)
    {
        _LastError = 0;
        _LastErrorString = null;
        try
        {
            if (_AppData._Users.UserExists(new DPFP.ID.UserID(UserName)))
            {
                _LastErrorString = "";
                _LastError = -9012;
                return (1);
            }

            // The dialog shares this AppData, so the target user and a cleared finger mask must be
            // set before it opens.
            _AppData.CurrentUserID = new UserID(UserName);

            _AppData.EnrolledFingersMask = 0;

            DialogResult res = _Enroller.ShowDialog();
            if (res == DialogResult.Cancel)
            {
                _LastError = -9014;
                _LastErrorString = "";
            }
            else if (!_Enroller.getTemplateAdded())
            {
                if (_AppData.LastErrorString != null)
                {
                    _LastErrorString = _AppData.LastErrorString;
                    _LastError = -9006;
                }
            }

        }
        catch (DPFP.Error.SDKException ex)
        { handleSDKException(ex); }
        catch (Exception ex)
        { handleException(ex); }
        return (_LastError);
    }

    /// <summary>
    /// Shows the identification dialog, which looks for the given number of prints, and returns the
    /// matched user ID or null.
    /// </summary>
    public string Identify(int CountPrints)
    {
        string strUserID = null;
        _LastError = 0;
        _LastErrorString = null;
        // Set before the dialog opens, because the dialog reads it from the shared AppData.
        _AppData.IdentifierFingerCount = CountPrints;
        try
        {
            _Identifier.ShowDialog();
            if (_Identifier.IDFound)
            {
                // A match is passed back through the shared AppData's CurrentUserID.
                strUserID = _AppData.CurrentUserID.ToString();
            }
            else
            {
                strUserID = null;

                _LastError = -9003;
                _LastErrorString = "";
            }

            // Error text from the dialog overrides the code with -9006, even when a user ID was
            // found and is returned.
            if (_AppData.LastErrorString != null)
            {
                _LastError = -9006;
                _LastErrorString = _AppData.LastErrorString;
            }
        }
        catch (DPFP.Error.SDKException ex)
        { handleSDKException(ex); }
        catch (Exception ex)
        { handleException(ex); }
        return (strUserID);
   }

    public void UpdateEventLog(string data)
    {
    }

    /// <summary>
    /// Returns how many finger positions the user has enrolled; returns -1 for an unknown user or a
    /// caught exception.
    /// </summary>
    public int UserPrintCount(string strUserID)
    {
        _LastError = 0;
        _LastErrorString = null;
        try
        {
            if (_AppData._Users.UserExists(new DPFP.ID.UserID(strUserID)))
            {
                DPFP.ID.User _theUser;
                _theUser = _AppData._Users[new UserID(strUserID)];
                return (_theUser.FingerPositions.Count);
            }
        }
        catch (DPFP.Error.SDKException ex)
        { handleSDKException(ex); }
        catch (Exception ex)
        { handleException(ex); }
        return (-1);
    }



    /// <summary>
    /// Returns the raw bytes of one stored template, or null for an unknown user, an empty slot or
    /// a caught exception. The error fields are not cleared here, so LastError may still hold a
    /// code from an earlier call.
    /// </summary>
    public byte[] SerializeTemplate(string strID, int fingerposition)
    {
        User _User = null;
        DPFP.Template _Temp = null;
        
        if (!_AppData._Users.UserExists(new DPFP.ID.UserID(strID)))
        {
            return (null);
        }

        try
        {
            _User = _AppData._Users[new DPFP.ID.UserID(strID)];
            if (_User == null)
            {
                return (null);
            }
            if (!_User.TemplateExists((DPFP.ID.FingerPosition)fingerposition))
            {
                return (null); 
            }
            _Temp = _User.Template((DPFP.ID.FingerPosition)fingerposition);
            if (_Temp == null)
            { 
                return (null); 
            }
            return (_Temp.Bytes);
        }
        catch (DPFP.Error.SDKException ex)
        { handleSDKException(ex); }
        catch (Exception ex)
        { handleException(ex); }
        return(null);
    }


    public bool HasError()
    {
        return (_LastError != 0);
    }


  }

  /// <summary>
  /// Maps each of the ten finger positions to a display name. Dictionary.Add would throw if a key
  /// were added twice.
  /// </summary>
  public class Fingers : Dictionary<FingerPosition, string>
  {
    public Fingers()
    {
      Add(FingerPosition.LeftIndex, "Left Index");
      Add(FingerPosition.LeftLittle, "Left Little");
      Add(FingerPosition.LeftMiddle, "Left Middle");
      Add(FingerPosition.LeftRing, "Left Ring");
      Add(FingerPosition.LeftThumb, "Left Thumb");

      Add(FingerPosition.RightIndex, "Right Index");
      Add(FingerPosition.RightLittle, "Right Little");
      Add(FingerPosition.RightMiddle, "Right Middle");
      Add(FingerPosition.RightRing, "Right Ring");
      Add(FingerPosition.RightThumb, "Right Thumb");
    }
  }

  /// <summary>
  /// State shared between the manager and both dialogs. The constructor overwrites the field
  /// defaults and sizes the user collection by MaxUsers.
  /// </summary>
  public  class AppData
  {
    public int MaxFingers = 10; // max. enrolled fingerprints per user
    public uint MaxUsers = 500; // max. users in database
    public int MinFingers = 1; // min. enrolled fingerprint per user
    public int IdentifierFingerCount = 1;
    public int EnrolledFingersMask; // an internal state 
    public bool IsEventHandlerSucceeds = true;
    public bool IsFeatureSetMatched; // an internal state
    public int FalseAcceptRate; // result of verification

    public DPFP.ID.UserCollection _Users = null;   // all users      
    public DPFP.ID.UserID CurrentUserID;
    public string LastErrorString = null;

    public AppData(uint MaxUsers, int MaxFingers, int MinFingers)
    {
        this.MaxUsers = MaxUsers;
        this.MaxFingers = MaxFingers;
        this.MinFingers = MinFingers;
        _Users = new DPFP.ID.UserCollection(MaxUsers);

    }

    /// <summary>
    /// Invokes the OnChange subscribers directly from the stored delegate.
    /// </summary>
    public void Update()
    {
      _OnChange();
    }

    private OnChangeHandler _OnChange;

    public event OnChangeHandler OnChange 
    {
      // Subscription changes take a lock on this instance, so concurrent adds and removes are
      // applied one at a time.
      add { lock (this) { _OnChange += value; } }
      remove { lock (this) { _OnChange -= value; } }
    }
	
  }

  /// <summary>
  /// Parameterless callback type used for the OnChange event.
  /// </summary>
  public delegate void OnChangeHandler();
}
