/*
 * A user tied to a group id, filled either from an already loaded NormalUser or from a user row.
 * Both paths turn a green status brush into black, so approved members show plainly while warning,
 * error and disabled colours stay visible.
 */
using System;

using SELLEVEX;

namespace autheditor
{
  public class GroupMember : NormalUser
  {
    public Guid GroupID;
    public GroupMember(Guid aGroupID, Guid aUserID) : base(aUserID)
    {
      GroupID = aGroupID;
    }
    public void FillFrom(NormalUser aNormalUser)
    {
      PasswordModified = aNormalUser.PasswordModified;
      PasswordForgotSend = aNormalUser.PasswordForgotSend;
      Name = aNormalUser.Name;
      Organization = aNormalUser.Organization;
      EMail = aNormalUser.EMail;
      Created = aNormalUser.Created;
      State = aNormalUser.State;
      StateColor = aNormalUser.StateColor != NewUser.StateOKColor ? aNormalUser.StateColor : NewUser.StateNormalColor;
    }
    public override void FillFrom(TWDAUTH_USERS aAuthUser)
    {
      base.FillFrom(aAuthUser);
      PasswordModified = DateTime.FromOADate(aAuthUser.PWD_MODIFIED);
      PasswordForgotSend = DateTime.FromOADate(aAuthUser.PWD_FORGOT_SEND);
      StateColor = StateColor != NewUser.StateOKColor ? StateColor : NewUser.StateNormalColor;
    }
  }
}
