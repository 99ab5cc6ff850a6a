/*
 * View-model classes for users, group members and API tokens, exposing WPF brushes and raising
 * change notifications for data binding. NewUser holds the profile fields and turns a bit-flag
 * state integer into a label and a colour. NormalUser adds password timestamps, and GroupMember
 * adds a group id. FillFrom methods chain through base calls, each level copying its own columns
 * from a TWDAUTH_USERS record, where dates are OLE Automation doubles. ApiToken derives a
 * remaining-time text and a colour from its expiry measured against the current UTC time.
 */
using SELLEVEX;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Drawing.Imaging;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Policy;

namespace storeeditor {
  public class GroupMember : NormalUser {
    public Guid GroupID;

    public GroupMember(Guid aGroupID, Guid aUserID) : base(aUserID) {
      GroupID = aGroupID;
    }


    /// <summary>
    /// Copies every displayed field except UserID, which the constructor already set. A green OK
    /// brush is replaced by black, so approved or confirmed members show in the normal colour. The
    /// check compares references, so only the shared StateOKColor instance is swapped, not any
    /// other green brush.
    /// </summary>
    public void FillFrom(NormalUser aNormalUser) {
      PasswordModified = aNormalUser.PasswordModified;
      PasswordForgotSend = aNormalUser.PasswordForgotSend;
      Name = aNormalUser.Name;
      Organization = aNormalUser.Organization;
      EMail = aNormalUser.EMail;
      Created = aNormalUser.Created;
      State = aNormalUser.State;
      StateColor = aNormalUser.StateColor != StateOKColor ? aNormalUser.StateColor : StateNormalColor;
    }


    /// <summary>
    /// base.FillFrom runs the NewUser and NormalUser steps first, so StateColor already holds the
    /// mapped brush before the OK-to-normal swap below.
    /// </summary>
    public override void FillFrom(TWDAUTH_USERS aAuthUser) {
      base.FillFrom(aAuthUser);
      // FromOADate counts days from 1899-12-30, so a stored 0 becomes that date; out-of-range
      // values make it throw ArgumentException.
      PasswordModified = DateTime.FromOADate(aAuthUser.PWD_MODIFIED);
      PasswordForgotSend = DateTime.FromOADate(aAuthUser.PWD_FORGOT_SEND);
      StateColor = StateColor != StateOKColor ? StateColor : StateNormalColor;
    }
  } // GroupMember


  public class NormalUser : NewUser {
    private DateTime fPasswordModified;
    private DateTime fPasswordForgotSend;

    public NormalUser(Guid aUserID) : base(aUserID) { }


    public override void FillFrom(TWDAUTH_USERS aAuthUser) {
      base.FillFrom(aAuthUser);
      PasswordModified = DateTime.FromOADate(aAuthUser.PWD_MODIFIED);
      PasswordForgotSend = DateTime.FromOADate(aAuthUser.PWD_FORGOT_SEND);
    }

    public DateTime PasswordModified {
      get { return fPasswordModified; }
      set {
        fPasswordModified = value;
        NotifyPropertyChanged("PasswordModified");
      }
    }


    public DateTime PasswordForgotSend {
      get { return fPasswordForgotSend; }
      set {
        fPasswordForgotSend = value;
        NotifyPropertyChanged("PasswordForgotSend");
      }
    }
  } // NormalUser


  public class NewUser : NotifyPropertyChangedBase {
    public Guid UserID;
    private string fName;
    private string fOrganization;
    private string fEMail;
    private DateTime fCreated;
    private string fState;
    /// <summary>
    /// Stays black until FillFrom or a setter assigns a mapped brush.
    /// </summary>
    private System.Windows.Media.SolidColorBrush fStateColor = StateNormalColor;
    public static readonly System.Windows.Media.SolidColorBrush StateNormalColor = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);
    public static readonly System.Windows.Media.SolidColorBrush StateOKColor = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
    public static readonly System.Windows.Media.SolidColorBrush StateErrorColor = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
    public static readonly System.Windows.Media.SolidColorBrush StateWarningColor = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gold);
    public static readonly System.Windows.Media.SolidColorBrush StateDisableColor = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray);
    /// <summary>
    /// Bit flags that can be combined in one state integer, for example 4 + 8 = 12 for an approved
    /// but disabled account.
    /// </summary>
    public const int us_EmailSend = 1;
    public const int us_EmailConfirmed = 2;
    public const int us_AccountApproved = 4;
    public const int us_AccountDisabled = 8;

    public NewUser(Guid aUserID) {
      UserID = aUserID;
    }


    public string Name {
      get { return fName; }
      set {
        fName = value;
        NotifyPropertyChanged("Name");
      }
    }


    public string Organization {
      get { return fOrganization; }
      set {
        fOrganization = value;
        NotifyPropertyChanged("Organization");
      }
    }


    public string EMail {
      get { return fEMail; }
      set {
        fEMail = value;
        NotifyPropertyChanged("EMail");
      }
    }


    public DateTime Created {
      get { return fCreated; }
      set {
        fCreated = value;
        NotifyPropertyChanged("Created");
      }
    }


    public string State {
      get { return fState; }
      set {
        fState = value;
        NotifyPropertyChanged("State");
      }
    }


    public System.Windows.Media.SolidColorBrush StateColor {
      get { return fStateColor; }
      set {
        fStateColor = value;
        NotifyPropertyChanged("StateColor");
      }
    }


    /// <summary>
    /// Called through the override chain, so subclasses copy their extra columns after this base
    /// step.
    /// </summary>
    public virtual void FillFrom(TWDAUTH_USERS aAuthUser) {
      Name = aAuthUser.NAME;
      Organization = aAuthUser.ORGANIZATION;
      EMail = aAuthUser.EMAIL;
      Created = DateTime.FromOADate(aAuthUser.CREATED);
      State = StateToStr(aAuthUser.STATE);
      StateColor = StateToColor(aAuthUser.STATE);
    }


    /// <summary>
    /// Flags are checked by precedence and only one label is ever added. For example, 12 gives
    /// "Disabled", 6 gives "Approved" because the approved bit wins over confirmed, and 0 gives
    /// "Email state unknown".
    /// </summary>
    public static string StateToStr(int aState) {
      List<string> lRes = new List<string>();
      if ((aState & us_AccountApproved) != 0) {
        if ((aState & us_AccountDisabled) != 0) {
          lRes.Add("Disabled");
        } else {
          lRes.Add("Approved");
        }
      } else if ((aState & us_EmailConfirmed) != 0) {
        lRes.Add("Email confirmed");
      } else if ((aState & us_EmailSend) != 0) {
        lRes.Add("Email send");
      } else {
        lRes.Add("Email state unknown");
      }
      return String.Join(",", lRes);
    }


    /// <summary>
    /// Follows the same precedence as StateToStr. For example, 3 has the confirmed bit set, so it
    /// maps to green, while 1 alone maps to gold.
    /// </summary>
    public static System.Windows.Media.SolidColorBrush StateToColor(int aState) {
      if ((aState & us_AccountApproved) != 0) {
        if ((aState & us_AccountDisabled) == 0) {
          return StateOKColor;
        } else {
          return StateDisableColor;
        }
      } else if ((aState & us_EmailConfirmed) != 0) {
        return StateOKColor;
      } else if ((aState & us_EmailSend) != 0) {
        return StateWarningColor;
      } else {
        return StateErrorColor;
      }
    }

  } // NewUser

  public class ApiToken : NotifyPropertyChangedBase {
    public readonly Guid TokenID;
    public readonly Guid UserID;

    /// <summary>
    /// Created and Token are fixed here; only Expires can change later, through SetExpiration.
    /// </summary>
    public ApiToken(Guid aTokenID, Guid aUserID, DateTime aCreated, DateTime aExpires, string aToken) {
      TokenID = aTokenID;
      UserID = aUserID;
      Expires = aExpires;
      Created = aCreated;
      Token = aToken;
    }

    public DateTime Created { get; }
    public DateTime Expires { get; private set; }
    /// <summary>
    /// Expires is taken as UTC, because DateTime subtraction ignores Kind. For example, 90 minutes
    /// left gives "90 minutes", 30 hours gives "30.0 hours", 10 days gives "10.0 days", and 200
    /// days gives the plain expiry date.
    /// </summary>
    public string ExpiresAge {
      get {
        TimeSpan lAge = Expires - DateTime.UtcNow; // minutes, hours, days
        if (lAge.TotalMinutes < 0)
          return "expired";
        if (lAge.TotalHours < 2)
          return $"{lAge.TotalMinutes:F0} minutes";
        if (lAge.TotalDays < 2)
          return $"{lAge.TotalHours:F1} hours";
        if (lAge.TotalDays < 183)
          return $"{lAge.TotalDays:F1} days";
        return $"{Expires:yyyy-MM-dd}";
      }
    }
    public string Token { get; }
    /// <summary>
    /// Bands run red once expired, gold under 1 hour, black under 12 hours, and green beyond that.
    /// The colour is computed on each read, so bound views refresh only when a change notification
    /// fires.
    /// </summary>
    public System.Windows.Media.SolidColorBrush StateColor {
      get {
        if (Expires < DateTime.UtcNow)
          return NewUser.StateErrorColor;
        if (Expires < DateTime.UtcNow + TimeSpan.FromHours(1))
          return NewUser.StateWarningColor;
        if (Expires < DateTime.UtcNow + TimeSpan.FromHours(12))
          return NewUser.StateNormalColor;
        return NewUser.StateOKColor;
      }
    }

    /// <summary>
    /// Raises notifications for ExpiresAge and StateColor as well as Expires, because both are
    /// computed from Expires and have no setters of their own.
    /// </summary>
    public void SetExpiration(DateTime aValue) {
      Expires = aValue;
      NotifyPropertyChanged("Expires");
      NotifyPropertyChanged("ExpiresAge");
      NotifyPropertyChanged("StateColor");
    }
  } // ApiToken
} // storeeditor namespace
