/*
 * Holds one API token's identifiers, creation time, expiry and token text, and derives a readable
 * remaining lifetime and a status brush from the expiry. Both derived values are computed against
 * the current UTC time on every read and have no stored state, so expiry changes must go through
 * SetExpiration to refresh bound views.
 */
using System;
using System.Windows.Media;
using SELLEVEX;

namespace autheditor
{
  public class ApiToken : NotifyPropertyChangedBase
  {
    public readonly Guid TokenID;
    public readonly Guid UserID;

    public ApiToken(Guid aTokenID, Guid aUserID, DateTime aCreated, DateTime aExpires, string aToken)
    {
      TokenID = aTokenID;
      UserID = aUserID;
      Created = aCreated;
      Expires = aExpires;
      Token = aToken;
    }
    public DateTime Created { get; }
    public DateTime Expires { get; private set; }

    public string Token { get; }

    /// <summary>
    /// Picks the coarsest unit that stays readable, e.g. 90 minutes left gives "90 minutes", 30
    /// hours gives "30.0 hours", 10 days gives "10.0 days", and 183 days or more shows the expiry
    /// date.
    /// </summary>
    public string ExpiresAge
    {
      get
      {
        TimeSpan ts = Expires - DateTime.UtcNow;
        if (ts.TotalMinutes < 0)
          return "expired";
        if (ts.TotalHours < 2)
          return $"{ts.TotalMinutes:F0} minutes";
        if (ts.TotalDays < 2)
          return $"{ts.TotalHours:F1} hours";
        if (ts.TotalDays < 183)
          return $"{ts.TotalDays:F1} days";
        return $"{Expires:yyyy-MM-dd}";
      }
    }
    /// <summary>
    /// Red once expired, gold within the last hour, black within 12 hours, green beyond that;
    /// Expires is compared with UtcNow.
    /// </summary>
    public SolidColorBrush StateColor
    {
      get
      {
        if (Expires < DateTime.UtcNow)
          return NewUser.StateErrorColor;
        else
          if (Expires < DateTime.UtcNow + TimeSpan.FromHours(1))
          return NewUser.StateWarningColor;
        else
          if (Expires < DateTime.UtcNow + TimeSpan.FromHours(12))
          return NewUser.StateNormalColor;
        else
          return NewUser.StateOKColor;
      }
    }
    /// <summary>
    /// ExpiresAge and StateColor have no setters, so their notifications are raised here for
    /// bindings to re-read them.
    /// </summary>
    public void SetExpiration(DateTime aValue)
    {
      Expires = aValue;
      NotifyPropertyChanged("Expires");
      NotifyPropertyChanged("ExpiresAge");
      NotifyPropertyChanged("StateColor");
    }    
  }
}
