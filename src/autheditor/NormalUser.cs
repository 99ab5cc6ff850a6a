/*
 * Extends the user model with the password-modified and forgot-password-sent times, read from OLE
 * Automation date values after the base fields are filled. Each setter raises its own change
 * notification, matching the base class.
 */
using System;

using SELLEVEX;

namespace autheditor
{
  public class NormalUser : NewUser
  {
    private DateTime fPasswordModified;
    private DateTime fPasswordForgotSend;

    public NormalUser(Guid aUserID) : base(aUserID) {}
    public override void FillFrom(TWDAUTH_USERS aAuthUser)
    {
      base.FillFrom(aAuthUser);
      PasswordModified = DateTime.FromOADate(aAuthUser.PWD_MODIFIED);
      PasswordForgotSend = DateTime.FromOADate(aAuthUser.PWD_FORGOT_SEND);
    }
    public DateTime PasswordModified
    {
      get
      {
        return fPasswordModified;
      }
      set
      {
        fPasswordModified = value;
        NotifyPropertyChanged("PasswordModified");
      }
    }
    public DateTime PasswordForgotSend
    {
      get
      {
        return fPasswordForgotSend;
      }
      set
      {
        fPasswordForgotSend = value;
        NotifyPropertyChanged("PasswordForgotSend");
      }
    }
  }
}
