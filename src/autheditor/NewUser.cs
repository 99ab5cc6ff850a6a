/*
 * Bindable model of a user account, filled from a user row. The integer state holds bit flags, and
 * two static helpers map it to a label and a status brush using the same precedence. Each property
 * setter raises a change notification under its own name, which subclasses rely on when
 * overwriting fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using SELLEVEX;

namespace autheditor
{
  public class NewUser : NotifyPropertyChangedBase
  {
    /// <summary>
    /// Shared brushes that subclasses and token rows compare by reference, e.g. to swap green for
    /// black.
    /// </summary>
    public readonly static SolidColorBrush StateNormalColor = SolidColorBrushes.SCB_Black;
    public readonly static SolidColorBrush StateOKColor = SolidColorBrushes.SCB_Green;
    public readonly static SolidColorBrush StateErrorColor = SolidColorBrushes.SCB_Red;
    public readonly static SolidColorBrush StateWarningColor = SolidColorBrushes.SCB_Gold;
    public readonly static SolidColorBrush StateDisableColor = SolidColorBrushes.SCB_Gray;

    public Guid UserID;
    private string fName;
    private string fOrganization;
    private string fEMail;
    private DateTime fCreated;
    private string fState;
    private SolidColorBrush fStateColor;

    /// <summary>
    /// Single-bit flags combined in the state integer; 28 means approved, disabled and external.
    /// </summary>
    public const int us_EmailSend = 1;
    public const int us_EmailConfirmed = 2;
    public const int us_AcountApproved = 4;
    public const int us_AcountDisabled = 8;
    public const int us_AcountExternal = 16;

    public NewUser(Guid aUserID)
    {
      UserID = aUserID;
      // Starts black so an unfilled user shows as neutral.
      fStateColor = StateNormalColor;
    }
    public string Name
    {
      get
      {
        return fName;
      }
      set
      {
        fName = value;
        NotifyPropertyChanged("Name");
      }
    }
    public string Organization
    {
      get
      {
        return fOrganization;
      }
      set
      {
        fOrganization = value;
        NotifyPropertyChanged("Organization");
      }
    }
    public string EMail
    {
      get
      {
        return fEMail;
      }
      set
      {
        fEMail = value;
        NotifyPropertyChanged("EMail");
      }
    }
    public DateTime Created
    {
      get
      {
        return fCreated;
      }
      set
      {
        fCreated = value;
        NotifyPropertyChanged("Created");
      }
    }
    public string State
    {
      get
      {
        return fState;
      }
      set
      {
        fState = value;
        NotifyPropertyChanged("State");
      }
    }
    public SolidColorBrush StateColor
    {
      get
      {
        return fStateColor;
      }
      set
      {
        fStateColor = value;
        NotifyPropertyChanged("StateColor");
      }
    }
    public virtual void FillFrom(TWDAUTH_USERS aAuthUser)
    {
      Name = aAuthUser.NAME;
      Organization = aAuthUser.ORGANIZATION;
      EMail = aAuthUser.EMAIL;
      // CREATED holds an OLE Automation date number that FromOADate converts.
      Created = DateTime.FromOADate(aAuthUser.CREATED);
      State = StateToStr(aAuthUser.STATE);
      StateColor = StateToColor(aAuthUser.STATE);
    }
    /// <summary>
    /// Only the highest-precedence flag is reported: approved (split by disabled) beats email
    /// confirmed, which beats email sent. E.g. 28 gives "Disabled (E)", 3 gives "Email confirmed",
    /// 0 gives "Email state unknown". The list receives one entry, so the join returns that entry.
    /// </summary>
    public static string StateToStr(int aState)
    {
      List<string> res = new List<string>();
      string externalStr = (aState & us_AcountExternal) != 0 ? " (E)" : "";
      if ((aState & us_AcountApproved) != 0)
      {
        if ((aState & us_AcountDisabled) != 0)
          res.Add("Disabled" + externalStr);
        else
          res.Add("Approved" + externalStr);
      }
      else
        if ((aState & us_EmailConfirmed) != 0)
        res.Add("Email confirmed" + externalStr);
      else
        if ((aState & us_EmailSend) != 0)
        res.Add("Email send" + externalStr);
      else
        res.Add("Email state unknown" + externalStr);
      return string.Join(",", res);
    }
    /// <summary>
    /// Uses the same precedence as StateToStr. The disabled bit only counts when approved: 12 gives
    /// gray, while 10 (disabled and email confirmed) gives green, and 8 alone gives red.
    /// </summary>
    public static SolidColorBrush StateToColor(int aState)
    {
      if ((aState & us_AcountApproved) != 0)
      {
        if ((aState & us_AcountDisabled) == 0)
          return StateOKColor;
        else
          return StateDisableColor;
      }
      else
        if ((aState & us_EmailConfirmed) != 0)
        return StateOKColor;
      else
        if ((aState & us_EmailSend) != 0)
        return StateWarningColor;
      else
        return StateErrorColor;
    }
  }
}
