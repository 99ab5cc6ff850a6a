using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Windows;
using System.Windows.Threading;
using SELLEVEX;

namespace storeeditor
{
    public class AuthEditor : DataSetBase
    {

        private readonly TConnection fConnection;

        private bool fIsTabControlEnabled;


        public AuthEditor(TreeNodeHub aTreeNodeHub, Dispatcher aDispatcher) : base(aDispatcher) {
            TreeNode      = aTreeNodeHub;
            fConnection   = ((TreeNodeHubNative)aTreeNodeHub).Connection;
            Name          = $"{aTreeNodeHub.Header} - auth editor";
            Init();
            fInitialised = true;
        }


        public ObservableCollection<NewUser> NewUsers { get; } = new ObservableCollection<NewUser>();
        public ObservableCollection<NormalUser> NormalUsers { get; } = new ObservableCollection<NormalUser>();
        public ObservableCollection<string> Groups { get; } = new ObservableCollection<string>();
        private string fNewGroupName = "";
        public string NewGroupNamePlacement { get; } = "add group / filter groups";

        public ObservableCollection<GroupMember> AccountsInGroup { get; } = new ObservableCollection<GroupMember>();
        public ObservableCollection<NormalUser> AccountsNotInGroup { get; } = new ObservableCollection<NormalUser>();

        public ObservableCollection<ApiToken> TokensForSelectedUser { get; } = new ObservableCollection<ApiToken>();

        #region ### DataSetBase interface ####################
        protected override void Data_ColumnChanged(object                    sender,
                                                   DataColumnChangeEventArgs e) {
        }

        protected override void Data_RowChanged(object                 sender,
                                                DataRowChangeEventArgs e) {
            // we do not edit on the auth database, so we do not need to anything here except only prevent the BaseClass from calling SetModified()
        }

        protected override void Data_RowDeleting(object                 sender,
                                                 DataRowChangeEventArgs e) {
            // we do not edit on the auth database, so we do not need to anything here except only prevent the BaseClass from calling SetModified()
        }

        protected override void Data_TableNewRow(object                   sender,
                                                 DataTableNewRowEventArgs e) {
            // we do not edit on the auth database, so we do not need to anything here except only prevent the BaseClass from calling SetModified()
        }
        #endregion

        #region ### Properties ###############################
        public bool IsTabControlEnabled {
            get => fIsTabControlEnabled;
            set {
                fIsTabControlEnabled = value;
                NotifyPropertyChanged(nameof(IsTabControlEnabled));
            }
        }


        public NewUser SelectedNewUser { get; set; }
        public NormalUser SelectedNormalUser { get; set; }

        public string SelectedGroup {
            get => fSelectedGroup;
            set {
                fSelectedGroup = value;
                HandleSelectGroupUpdate(value);
                NotifyPropertyChanged(nameof(SelectedGroup));
            }
        }

        public string NewGroupName {
            get => fNewGroupName;
            set {
                FilterGroups(fNewGroupName, value);
                fNewGroupName = value;
                NotifyPropertyChanged(nameof(NewGroupName));
            }
        }

        public GroupMember SelectedAccountInGroup { get; set; }
        public NormalUser SelectedAccountNotInGroup { get; set; }

        public NormalUser fSelectedAccountForTokens = null;
        public NormalUser SelectedAccountForTokens {
            get => fSelectedAccountForTokens;
            set {
                fSelectedAccountForTokens = value;
                FillTokensForSelectedAccount(value);
            }
        }

        private void FillTokensForSelectedAccount(NormalUser value) {
            TokensForSelectedUser.Clear();
            if (value is { }) {
                lock (fAuthTokens.Objects) {
                    foreach (KeyValuePair<Guid, TWDAUTH_TOKENS> pair in fAuthTokens.Objects) {
                        if (pair.Value.USER.Equals(value.UserID)) {
                            TokensForSelectedUser.Add(new ApiToken(pair.Key, value.UserID, DateTime.FromOADate(pair.Value.CREATED), DateTime.FromOADate(pair.Value.EXPIRES), pair.Value.TOKEN));
                        }
                    }
                }
            }
        }

        public ApiToken SelectedTokenForAccount { get; set; }
        #endregion


        private TWDData fWDData;
        private TWDBin fBin;
        private TWDCollection<TWDAUTH_USERS> fAuthUsers;
        private TWDCollection<TWDAUTH_GROUPS> fAuthGroups;
        private TWDCollection<TWDAUTH_TOKENS> fAuthTokens;

        private void Init() {
            fWDData = new TWDData(fConnection, "data");
            fBin    = fWDData.GetBin("AUTH", true);
            lock (NewUsers) { NewUsers.Clear(); }
            lock (NormalUsers) { NormalUsers.Clear(); }
            lock (Groups) { Groups.Clear(); }
            lock (AccountsInGroup) { AccountsInGroup.Clear(); }
            lock (AccountsNotInGroup) { AccountsNotInGroup.Clear(); }

            fAuthUsers = TWDAUTH_USERS.Register(fBin, "AUTH_USERS");
            fAuthUsers.OnObjectCommit += (aCollection,
                                         aID,
                                         aObject,
                                         aFieldChanged) => {
                if ((aObject.STATE & 4) != 0) { // account active
                    RemoveFromNewUsers(aID);
                    NormalUser normalUser = GetOrCreateNormalUser(aID);
                    normalUser.FillFrom(aObject);

                    fDispatcher.BeginInvoke(() => {
                        lock (AccountsInGroup) {
                            foreach (GroupMember member in AccountsInGroup) {
                                if (normalUser.UserID.Equals(member.UserID)) {
                                    member.FillFrom(normalUser);
                                    return;
                                }
                            }
                            lock (AccountsNotInGroup) {
                                if (!AccountsNotInGroup.Contains(normalUser)) {
                                    AccountsNotInGroup.Add(normalUser);
                                }
                            }
                        }
                    });
                    return;
                }

                // inactive account
                NormalUser normalRemoved = RemoveFromNormalUsers(aID);
                NewUser    newUser       = GetOrCreateNewUser(aID);
                newUser.FillFrom(aObject);
                RemoveFromGroups(aID, normalRemoved);
            };

            fAuthUsers.OnNoObject += (aCollection,
                                      aID) => {
                RemoveFromNewUsers(aID);
                RemoveFromNormalUsers(aID);
                RemoveFromGroups(aID, null);
            };

            fAuthUsers.Inquire();

            #region ### AUTH_GROUPS ###########################
            fAuthGroups = TWDAUTH_GROUPS.Register(fBin, "AUTH_GROUPS");
            fAuthGroups.OnObjectCommit += (aCollection,
                                           aID,
                                           aObject,
                                           aFieldChanged) => {
                fDispatcher.BeginInvoke(() => {
                    lock (Groups) {
                        if (!Groups.Contains(aObject.GROUP) && aObject.GROUP.Contains(NewGroupName)) {
                            Groups.Add(aObject.GROUP);
                        }
                    }
                    if (SelectedGroup is { } && SelectedGroup.Equals(aObject.GROUP)) {
                        AddToAccountsInGroup(aID, aObject.USER);
                    }
                });
            };

            fAuthGroups.OnNoObject += (aCollection,
                                       aID) => {
                RemoveFromAccountsInGroup(aID);
            };

            fAuthGroups.Inquire();
            #endregion


            #region ### AUTH_TOKENS ###########################
            fAuthTokens = TWDAUTH_TOKENS.Register(fBin, "AUTH_TOKENS");
            fAuthTokens.OnObjectCommit += (aCollection,
                                           aID,
                                           aObject,
                                           aFieldChanged) => {
                fDispatcher.BeginInvoke(() => {
                    FillTokensForSelectedAccount(SelectedAccountForTokens);
                });
            };

            fAuthTokens.OnNoObject += (aCollection,
                                       aID) => {
                fDispatcher.BeginInvoke(() => {
                    FillTokensForSelectedAccount(SelectedAccountForTokens);
                });     
            };

            fAuthTokens.Inquire();
            #endregion

            IsTabControlEnabled = true;

            string curSelGroup = SelectedGroup;
            SelectedGroup = curSelGroup;
        }

        public override void Unlink() {
            fWDData?.Cleanup();
            base.Unlink();
        }

        private NormalUser GetOrCreateNormalUser(Guid aID) {
            lock (NormalUsers) {
                foreach (var account in NormalUsers) {
                    if (account.UserID == aID) {
                        // found it
                        return account;
                    }
                }
                // object of given name was not found, create new
                NormalUser newUser = new NormalUser(aID);
                // ObservableCollections need to be filled in the events main thread
                fDispatcher.BeginInvoke(() => {
                    lock (NormalUsers) {
                        NormalUsers.Add(newUser);
                    }
                });

                return newUser;
            }
        }


        private NormalUser RemoveFromNormalUsers(Guid aID) {
            lock (NormalUsers) {
                foreach (NormalUser user in NormalUsers) {
                    if (user.UserID == aID) {
                        // found it
                        fDispatcher.BeginInvoke(() => {
                            lock (NormalUsers) {
                                NormalUsers.Remove(user);
                            }
                        });

                        return user;
                    }
                }
            }

            return null;
        }


        private void RemoveFromGroups(Guid        aUserID,
                                      NormalUser? aOptionalNormalUser) {
            if (aOptionalNormalUser is { }) {
                fDispatcher.BeginInvoke(() => {
                    lock (AccountsNotInGroup) {
                        AccountsNotInGroup.Remove(aOptionalNormalUser);
                    }
                });
            }
            else {
                List<NormalUser> removeFromAccountsNotInGroup = new List<NormalUser>();
                lock (AccountsNotInGroup) {
                    foreach (NormalUser user in AccountsNotInGroup) {
                        if (aUserID.Equals(user.UserID)) {
                            removeFromAccountsNotInGroup.Add(user);
                        }
                    }
                }

                fDispatcher.BeginInvoke(() => {
                    lock (AccountsNotInGroup) {
                        foreach (NormalUser userToRemove in removeFromAccountsNotInGroup) {
                            AccountsNotInGroup.Remove(userToRemove);
                        }
                    }
                });
            }

            lock (AccountsInGroup) {
                foreach (GroupMember user in AccountsInGroup) {
                    if (aUserID.Equals(user.UserID)) {
                        user.StateColor = NewUser.StateErrorColor;
                    }
                }
            }
        }

        private void AddToAccountsInGroup(Guid aGroupID,
                                          Guid aUserID) {
            bool alreadyInGroup = false;
            lock (AccountsInGroup) {
                foreach (GroupMember member in AccountsInGroup) {
                    if (aGroupID.Equals(member.GroupID)) {
                        alreadyInGroup = true;
                        break;
                    }
                }
            }

            if (!alreadyInGroup) {
                lock (NormalUsers) {
                    foreach (NormalUser user in NormalUsers) {
                        if (aUserID.Equals(user.UserID)) {
                            GroupMember groupMember = new GroupMember(aGroupID, aUserID);
                            groupMember.FillFrom(user);
                            fDispatcher.BeginInvoke(() => {
                                lock (AccountsNotInGroup) {
                                    AccountsNotInGroup.Remove(user);
                                }
                                lock (AccountsInGroup) {
                                    AccountsInGroup.Add(groupMember);
                                }
                            });
                            return;
                        }
                    }

                    // the user is not in NormalUsers, e.g. he is inactive
                    GroupMember newGroupMemberErrorState = new GroupMember(aGroupID, aUserID) {
                                                                                                  Name       = "unknown",
                                                                                                  EMail      = aUserID.ToString("N"),
                                                                                                  StateColor = NewUser.StateErrorColor,
                                                                                              };

                    fDispatcher.BeginInvoke(() => {
                        lock (AccountsInGroup) {
                            AccountsInGroup.Add(newGroupMemberErrorState);
                        }
                    });
                }
            }
        }

        private void RemoveFromAccountsInGroup(Guid aAuthGroupID) {
            TWDAUTH_GROUPS? authGroup = null;
            lock (fAuthGroups.Objects) {
                if (!fAuthGroups.Objects.TryGetValue(aAuthGroupID, out var value)) {
                    authGroup = null;
                }
                else {
                    authGroup = value;
                }
            }

            fDispatcher.BeginInvoke(() => {
                List<GroupMember> removeFromAccountsInGroup = new List<GroupMember>();
                lock (AccountsInGroup) {
                    foreach (GroupMember member in AccountsInGroup) {
                        if (aAuthGroupID.Equals(member.GroupID)) {
                            removeFromAccountsInGroup.Add(member);
                        }
                    }

                    if (removeFromAccountsInGroup.Count > 0) {
                        foreach (var groupMember in removeFromAccountsInGroup) {
                            AccountsInGroup.Remove(groupMember);
                            lock (NormalUsers) {
                                foreach (NormalUser user in NormalUsers) {
                                    if (groupMember.UserID.Equals(user.UserID)) {
                                        lock (AccountsNotInGroup) {
                                            if (!AccountsNotInGroup.Contains(user)) {
                                                AccountsNotInGroup.Add(user);
                                            }
                                        }
                                        break;
                                    }
                                }
                            }
                        }

                        if (AccountsInGroup.Count == 0) {
                            string oldSelectedGroup = SelectedGroup;
                            SelectedGroup = null;
                            lock (Groups) {
                                Groups.Remove(oldSelectedGroup);
                            }
                        }
                    }
                    else if (authGroup is { }) {
                        string groupName = authGroup.GROUP;
                        int found = 0;
                        lock (fAuthGroups.Objects) {
                            foreach (KeyValuePair<Guid, TWDAUTH_GROUPS> pair in fAuthGroups.Objects) {
                                if (pair.Value.GROUP.Equals(groupName)) {
                                    if (!pair.Key.Equals(aAuthGroupID)) found++;
                                }
                            }
                        }

                        if (found == 0) { // we are the only member
                            SelectedGroup = null;
                            lock (Groups) {
                                Groups.Remove(groupName);
                            }
                        }
                    }
                }
            });
        }

        private NewUser GetOrCreateNewUser(Guid aID) {
            lock (NewUsers) {
                foreach (NewUser account in NewUsers) {
                    if (account.UserID == aID) {
                        // found it
                        return account;
                    }
                }
                // object of given name was not found, create new
                NewUser newUser = new NewUser(aID);
                // ObservableCollections need to be filled in the events main thread
                fDispatcher.BeginInvoke(() => {
                    lock (NewUsers) {
                        NewUsers.Add(newUser);
                    }
                });

                return newUser;
            }
        }

        private void RemoveFromNewUsers(Guid aID) {
            fDispatcher.BeginInvoke(() => {
                lock (NewUsers) {
                    foreach (NewUser account in NewUsers) {
                        if (account.UserID == aID) {
                            NewUsers.Remove(account);
                            return;
                        }
                    }
                }
            });
        }


        public void MenuItem_ApproveAccount_Click(object sender,
                                                  RoutedEventArgs e) {
            if (SelectedNewUser is { }) {
                if (MessageBox.Show(Application.Current.MainWindow,
                                    $"Do you want to approve account {SelectedNewUser.Name} from {SelectedNewUser.Organization} with EMail {SelectedNewUser.EMail}?",
                                    "Approve new account",
                                    MessageBoxButton.YesNo,
                                    MessageBoxImage.Question,
                                    MessageBoxResult.No) == MessageBoxResult.Yes) {
                    Guid userID = SelectedNewUser.UserID;
                    TWDAUTH_USERS commitUser       = fAuthUsers.SetObject(userID);
                    fAuthUsers.SetValue(userID, TWDAUTH_USERS.KeySTATE, ref commitUser.STATE, commitUser.STATE |= 4);
                    fAuthUsers.Commit();

                    RemoveFromNewUsers(userID);
                    NormalUser normalUser = GetOrCreateNormalUser(userID);
                    normalUser.FillFrom(commitUser);

                    lock (AccountsInGroup) {
                        foreach (GroupMember member in AccountsInGroup) {
                            if (normalUser.UserID.Equals(member.UserID)) {
                                member.FillFrom(normalUser);
                                return;
                            }
                        }
                        fDispatcher.BeginInvoke(() => {
                            lock (AccountsNotInGroup) {
                                AccountsNotInGroup.Add(normalUser);
                            }
                        });
                    }
                }
            }
        }

        public void MenuItem_RemoveAccount_Click(object sender,
                                                 RoutedEventArgs e) {
            if (SelectedNewUser is { }) {
                if (MessageBox.Show(Application.Current.MainWindow,
                                    $"Do you want to remove account {SelectedNewUser.Name} from {SelectedNewUser.Organization} with EMail {SelectedNewUser.EMail}? This action cannot be undone!",
                                    "Remove new account",
                                    MessageBoxButton.YesNo,
                                    MessageBoxImage.Warning,
                                    MessageBoxResult.No) == MessageBoxResult.Yes) {
                    Guid userID = SelectedNewUser.UserID;
                    fAuthUsers.SetNoObject(userID);        // only queues the delete command, needs commit afterwards
                    fAuthUsers.Commit();

                    RemoveFromNewUsers(userID);
                    RemoveFromGroups(userID, null);
                }
            }
        }

        public void MenuItem_AddAccount_Click(object sender,
                                              RoutedEventArgs e) {
            AddAccountWindow dlg = new AddAccountWindow();
            if (dlg.ShowDialog().GetValueOrDefault()) {
                Guid newUser = Guid.NewGuid();
                TWDAUTH_USERS commitUser     = fAuthUsers.SetObject(newUser);
                fAuthUsers.SetValue(newUser, TWDAUTH_USERS.KeyNAME, ref commitUser.NAME, dlg.AccountName.Text);
                fAuthUsers.SetValue(newUser, TWDAUTH_USERS.KeyORGANIZATION, ref commitUser.ORGANIZATION, dlg.Organization.Text);
                fAuthUsers.SetValue(newUser, TWDAUTH_USERS.KeyEMAIL, ref commitUser.EMAIL, dlg.EMail.Text);
                fAuthUsers.SetValue(newUser, TWDAUTH_USERS.KeyPWD, ref commitUser.PWD, PasswordToHashString(dlg.Password.Password));
                fAuthUsers.SetValue(newUser, TWDAUTH_USERS.KeySTATE, ref commitUser.STATE, 8);
                fAuthUsers.SetValue(newUser, TWDAUTH_USERS.KeyCREATED, ref commitUser.CREATED, DateTime.Now.ToOADate());
                fAuthUsers.Commit();

                // pass the new account to the observer
                fAuthUsers.OnObjectCommit(fAuthUsers, newUser, commitUser, true);
            }
        }

        public void MenuItem_DisableAccount_Click(object sender,
                                                  RoutedEventArgs e) {
            if (SelectedNormalUser is { }) {
                if (MessageBox.Show(Application.Current.MainWindow,
                                    $"Do you want to disable account {SelectedNormalUser.Name} from {SelectedNormalUser.Organization} with EMail {SelectedNormalUser.EMail}?",
                                    "Disable account",
                                    MessageBoxButton.YesNo,
                                    MessageBoxImage.Question,
                                    MessageBoxResult.No) == MessageBoxResult.Yes) {
                    Guid userID = SelectedNormalUser.UserID;
                    TWDAUTH_USERS commitUser       = fAuthUsers.SetObject(userID);
                    fAuthUsers.SetValue(userID, TWDAUTH_USERS.KeySTATE, ref commitUser.STATE, commitUser.STATE |= 8);
                    fAuthUsers.Commit();
                    SelectedNormalUser.FillFrom(commitUser);

                    lock (AccountsInGroup) {
                        foreach (GroupMember member in AccountsInGroup) {
                            if (SelectedNormalUser.UserID.Equals(member.UserID)) {
                                member.FillFrom(SelectedNormalUser);
                                return;
                            }
                        }
                    }
                }
            }

        }

        public void MenuItem_EnableAccount_Click(object sender,
                                                 RoutedEventArgs e) {
            if (SelectedNormalUser is { }) {
                if (MessageBox.Show(Application.Current.MainWindow,
                                    $"Do you want to enable account {SelectedNormalUser.Name} from {SelectedNormalUser.Organization} with EMail {SelectedNormalUser.EMail}?",
                                    "Enable account",
                                    MessageBoxButton.YesNo,
                                    MessageBoxImage.Question,
                                    MessageBoxResult.No) == MessageBoxResult.Yes) {
                    Guid userID = SelectedNormalUser.UserID;
                    TWDAUTH_USERS commitUser       = fAuthUsers.SetObject(userID);
                    fAuthUsers.SetValue(userID, TWDAUTH_USERS.KeySTATE, ref commitUser.STATE, commitUser.STATE &= ~8);
                    fAuthUsers.Commit();
                    SelectedNormalUser.FillFrom(commitUser);

                    lock (AccountsInGroup) {
                        foreach (GroupMember member in AccountsInGroup) {
                            if (SelectedNormalUser.UserID.Equals(member.UserID)) {
                                member.FillFrom(SelectedNormalUser);
                                return;
                            }
                        }
                    }
                }
            }
        }
        public void MenuItem_ResetAccount_Click(object sender,
                                                RoutedEventArgs e) {
            if (SelectedNormalUser is { }) {
                if (MessageBox.Show(Application.Current.MainWindow,
                                    $"Do you want to reset account {SelectedNormalUser.Name} from {SelectedNormalUser.Organization} with EMail {SelectedNormalUser.EMail}? " +
                                    "This will remove all access rights and tokens and mark the account as new..",
                                    "Reset account",
                                    MessageBoxButton.YesNo,
                                    MessageBoxImage.Question,
                                    MessageBoxResult.No) == MessageBoxResult.Yes) {
                    Guid       userID   = SelectedNormalUser.UserID;
                    List<Guid> toRemove = new List<Guid>();

                    toRemove.Clear();
                    lock (fAuthGroups.Objects) {
                        foreach (KeyValuePair<Guid, TWDAUTH_GROUPS> pair in fAuthGroups.Objects) {
                            if (pair.Value.USER.Equals(userID)) {
                                toRemove.Add(pair.Key);
                            }
                        }
                    }
                    foreach (Guid id in toRemove) {
                        fAuthGroups.SetNoObject(id); // only queues the command, needs commit afterwards
                        fAuthGroups.Commit();
                        fAuthGroups.OnNoObject(fAuthGroups, id);
                    }

                    toRemove.Clear();
                    lock (fAuthTokens.Objects) {
                        foreach (KeyValuePair<Guid, TWDAUTH_TOKENS> pair in fAuthTokens.Objects) {
                            if (pair.Value.USER.Equals(userID)) {
                                toRemove.Add(pair.Key);
                            }
                        }
                    }
                    foreach (Guid id in toRemove) {
                        fAuthTokens.SetNoObject(id); // only queues the command, needs commit afterwards
                        fAuthTokens.Commit();
                        fAuthTokens.OnNoObject(fAuthTokens, id);
                    }

                    #region ### reset account to new, keeping only the admin state ###
                    TWDAUTH_USERS commitUser = fAuthUsers.SetObject(userID);
                    fAuthUsers.SetValue(userID, TWDAUTH_USERS.KeySTATE, ref commitUser.STATE, commitUser.STATE & 2);
                    fAuthUsers.Commit();

                    fAuthUsers.OnObjectCommit(fAuthUsers, userID, commitUser, true);
                    #endregion
                }
            }

        }


        private string fSelectedGroup;

        private void HandleSelectGroupUpdate(string aNewGroup) {
            lock (AccountsNotInGroup) { AccountsNotInGroup.Clear(); }
            lock (AccountsInGroup) { AccountsInGroup.Clear(); }

            if (!String.IsNullOrEmpty(aNewGroup)) {
                lock (AccountsNotInGroup) {
                    lock (NormalUsers) {
                        foreach (NormalUser user in NormalUsers) {
                            AccountsNotInGroup.Add(user);
                        }
                    }
                }

                lock (fAuthGroups.Objects) {
                    foreach (KeyValuePair<Guid, TWDAUTH_GROUPS> pair in fAuthGroups.Objects) {
                        if (aNewGroup.Equals(pair.Value.GROUP)) {
                            bool found = false;
                            lock (AccountsNotInGroup) {
                                foreach (NormalUser user in AccountsNotInGroup) {
                                    if (pair.Value.USER.Equals(user.UserID)) {
                                        AccountsNotInGroup.Remove(user);
                                        GroupMember groupMember = new GroupMember(pair.Key, user.UserID);
                                        groupMember.FillFrom(user);
                                        lock (AccountsInGroup) {
                                            AccountsInGroup.Add(groupMember);
                                        }
                                        found = true;
                                        break;
                                    }
                                }
                            }

                            if (!found) {
                                lock (fAuthUsers.Objects) {
                                    if (fAuthUsers.Objects.TryGetValue(pair.Value.USER, out TWDAUTH_USERS userstate)) {
                                        GroupMember groupMember = new GroupMember(pair.Key, pair.Value.USER);
                                        groupMember.FillFrom(userstate);
                                        groupMember.StateColor = NewUser.StateErrorColor;
                                        lock (AccountsInGroup) {
                                            AccountsInGroup.Add(groupMember);
                                        }
                                    }
                                    else {
                                        GroupMember memberGravestone = new GroupMember(pair.Key, pair.Value.USER) {
                                                                                                                      Name       = "unknown",
                                                                                                                      EMail      = pair.Value.USER.ToString("N"),
                                                                                                                      StateColor = NewUser.StateErrorColor,
                                                                                                                  };
                                        lock (AccountsInGroup) {
                                            AccountsInGroup.Add(memberGravestone);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        private void FilterGroups(string aPrevGroupFilter,
                                  string aNewGroupName) {
            lock (Groups) {
                // new filter text is not contained in old filter text
                // this means the new filter is broader than the old and we need to rebuild from scratch
                if (!aNewGroupName.Contains(aPrevGroupFilter)) {
                    Groups.Clear();
                    lock (fAuthGroups.Objects) {
                        foreach (KeyValuePair<Guid, TWDAUTH_GROUPS> pair in fAuthGroups.Objects) {
                            if (!Groups.Contains(pair.Value.GROUP) && pair.Value.GROUP.Contains(aNewGroupName)) {
                                Groups.Add(pair.Value.GROUP);
                            }
                        }
                    }
                }
                // new filter text is contained in old filter text
                // this means the new filter is narrower than the old and we can build from the existing collection
                else {
                    List<string> removeList = new List<string>();
                    foreach (string groupName in Groups) {
                        if (!groupName.Contains(aNewGroupName)) {
                            removeList.Add(groupName);
                        }
                    }
                    foreach (string removeItem in removeList) {
                        Groups.Remove(removeItem);
                    }
                }
            }
        }

        public void Button_AddToGroup_Click(object sender,
                                            RoutedEventArgs e) {
            if (SelectedGroup is { } && SelectedAccountNotInGroup is { }) {
                Guid userID = SelectedAccountNotInGroup.UserID;
                GroupMember newMember = new GroupMember(Guid.NewGuid(), userID);
                newMember.FillFrom(SelectedAccountNotInGroup);
                lock (AccountsInGroup) {
                    AccountsInGroup.Add(newMember);
                }
                lock (AccountsNotInGroup) {
                    AccountsNotInGroup.Remove(SelectedAccountNotInGroup);
                }

                TWDAUTH_GROUPS commitGroup = fAuthGroups.SetObject(newMember.GroupID);
                fAuthGroups.SetValue(newMember.GroupID, TWDAUTH_GROUPS.KeyGROUP, ref commitGroup.GROUP, SelectedGroup);
                fAuthGroups.SetValue(newMember.GroupID, TWDAUTH_GROUPS.KeyUSER, ref commitGroup.USER, userID);
                fAuthGroups.Commit();
            }
        }

        public void Button_RemoveFromGroup_Click(object sender,
                                                 RoutedEventArgs e) {
            if (SelectedAccountInGroup is { }) {
                Guid removeID = SelectedAccountInGroup.GroupID;
                lock (AccountsNotInGroup) {
                    lock (NormalUsers) {
                        foreach (NormalUser user in NormalUsers) {
                            if (SelectedAccountInGroup.UserID.Equals(user.UserID)) {
                                if (!AccountsNotInGroup.Contains(user)) {
                                    AccountsNotInGroup.Add(user);
                                }
                                break;
                            }
                        }
                    }

                }
                lock (AccountsInGroup) {
                    AccountsInGroup.Remove(SelectedAccountInGroup);
                }

                fAuthGroups.SetNoObject(removeID);
                fAuthGroups.Commit();
            }
        }

        public void Button_AddGroup_Click(object sender,
                                          RoutedEventArgs e) {
            if (!String.IsNullOrEmpty(NewGroupName)) {
                RemoveEmptyGroups();
                lock (Groups) {
                    if (!Groups.Contains(NewGroupName)) {
                        Groups.Add(NewGroupName);
                        SelectedGroup = NewGroupName;
                    }
                }
            }
        }

        public void Button_RemoveGroup_Click(object sender,
                                             RoutedEventArgs e) {
            if (SelectedGroup is { }) {
                if (MessageBox.Show(Application.Current.MainWindow,
                                    "Remove group " + SelectedGroup + "?\nThis action cannot be undone!",
                                    "Remove group",
                                    MessageBoxButton.YesNo,
                                    MessageBoxImage.Warning,
                                    MessageBoxResult.No) == MessageBoxResult.Yes) {
                    string aGroupToRemove = SelectedGroup;
                    List<Guid> toRemoveGroup = new List<Guid>();
                    lock (fAuthGroups.Objects) {
                        foreach (KeyValuePair<Guid, TWDAUTH_GROUPS> pair in fAuthGroups.Objects) {
                            if (aGroupToRemove.Equals(pair.Value.GROUP)) {
                                toRemoveGroup.Add(pair.Key);
                            }
                        }
                    }
                    foreach (Guid id in toRemoveGroup) {
                        fAuthGroups.SetNoObject(id);
                    }
                    fAuthGroups.Commit();

                    lock (Groups) {
                        Groups.Remove(aGroupToRemove);
                    }

                    SelectedGroup = null;
                }
            }
        }

        private void RemoveEmptyGroups() {
            lock (Groups) {
                List<string> removeFromCollection = new List<string>();
                lock (fAuthGroups.Objects) {
                    foreach (string group in Groups) {
                        bool found = false;
                        foreach (var pair in fAuthGroups.Objects) {
                            if (group.Equals(pair.Value.GROUP)) {
                                found = true;
                                break;
                            }
                        }
                        if (!found) removeFromCollection.Add(group);
                    }
                }
                foreach (string remove in removeFromCollection) {
                    Groups.Remove(remove);
                }
            }
        }
        

        public void MenuItem_Token_Add_Year_click( object sender, RoutedEventArgs e ) {
            if( SelectedTokenForAccount is { } ) {
                SelectedTokenForAccount.SetExpiration( SelectedTokenForAccount.Expires.AddYears( 1 ) );
                UpdateTokenCollectionExpiration( SelectedTokenForAccount );
            }
        }

        public void MenuItem_Token_Add_Month_click( object sender, RoutedEventArgs e ) {
            if( SelectedTokenForAccount is { } ) {
                SelectedTokenForAccount.SetExpiration( SelectedTokenForAccount.Expires.AddMonths( 1 ) );
                UpdateTokenCollectionExpiration( SelectedTokenForAccount );
            }
        }

        public void MenuItem_Token_Add_Week_click( object sender, RoutedEventArgs e ) {
            if( SelectedTokenForAccount is { } ) {
                SelectedTokenForAccount.SetExpiration( SelectedTokenForAccount.Expires.AddDays( 7 ) );
                UpdateTokenCollectionExpiration( SelectedTokenForAccount );
            }
        }

        public void MenuItem_Token_Add_Day_click( object sender, RoutedEventArgs e ) {
            if( SelectedTokenForAccount is { } ) {
                SelectedTokenForAccount.SetExpiration( SelectedTokenForAccount.Expires.AddDays( 1 ) );
                UpdateTokenCollectionExpiration( SelectedTokenForAccount );
            }
        }

        public void MenuItem_Token_Expire_in_1_Hour_click( object sender, RoutedEventArgs e ) {
            if( SelectedTokenForAccount is { } ) {
                SelectedTokenForAccount.SetExpiration( DateTime.UtcNow.AddHours( 1 ) );
                UpdateTokenCollectionExpiration( SelectedTokenForAccount );
            }
        }

        public void MenuItem_Token_Expire_now_click( object sender, RoutedEventArgs e ) {
            if( SelectedTokenForAccount is { } ) {
                SelectedTokenForAccount.SetExpiration( DateTime.UtcNow );
                UpdateTokenCollectionExpiration( SelectedTokenForAccount );
            }
        }

        public void MenuItem_Token_Copy_To_Clipboard_click( object          sender,
                                                            RoutedEventArgs e ) {

            if( SelectedTokenForAccount is { } ) {
                Newtonsoft.Json.Linq.JObject tokenObject = new() {
                                                                     { "email", SelectedAccountForTokens.EMail },
                                                                     { "token", SelectedTokenForAccount.Token },
                                                                     { "expiration_reminder", SelectedTokenForAccount.Expires.ToLocalTime().ToString( "yyyy-MM-dd HH:mm:ss" ) },
                                                                     { "request", new Newtonsoft.Json.Linq.JObject() },
                                                                 };
                Clipboard.SetText( tokenObject.ToString() );
            }
        }

        public void MenuItem_Create_API_Token_click( object sender, RoutedEventArgs e ) {
            if( SelectedAccountForTokens is { } ) {
                ApiToken newToken = new ApiToken( Guid.NewGuid(), SelectedAccountForTokens.UserID, DateTime.UtcNow, DateTime.UtcNow.AddDays( 7 ), Guid.NewGuid().ToString() );
                if( AddTokenToCollection(newToken) ) {
                    TokensForSelectedUser.Add( newToken );
                }
            }
        }

        private bool UpdateTokenCollectionExpiration( ApiToken aToken ) {
            lock( fAuthTokens.Objects ) {
                if( fAuthTokens.Objects.TryGetValue( aToken.TokenID, out TWDAUTH_TOKENS token ) ) {        // token exists, update
                    fAuthTokens.SetValue( aToken.TokenID, TWDAUTH_TOKENS.KeyEXPIRES, ref token.EXPIRES, aToken.Expires.ToOADate() );
                    fAuthTokens.Commit();
                    return true;
                }
                else {                                                      // token does not exist
                    // should never happen
                    MessageBox.Show( Application.Current.MainWindow, "## Could not find token in collection to update", "Could not update token", MessageBoxButton.OK, MessageBoxImage.Error );
                    return false;
                }
            }
        }

        private bool AddTokenToCollection( ApiToken aToken ) {
            lock( fAuthTokens.Objects ) {
                if( !fAuthTokens.Objects.TryGetValue( aToken.TokenID, out TWDAUTH_TOKENS token ) ) {        // token does not exist, add
                    token = fAuthTokens.SetObject( aToken.TokenID );
                    fAuthTokens.SetValue( aToken.TokenID, TWDAUTH_TOKENS.KeyEXPIRES, ref token.EXPIRES, aToken.Expires.ToOADate() );
                    fAuthTokens.SetValue( aToken.TokenID, TWDAUTH_TOKENS.KeyCREATED, ref token.CREATED, aToken.Created.ToOADate() );
                    fAuthTokens.SetValue( aToken.TokenID, TWDAUTH_TOKENS.KeyTOKEN, ref token.TOKEN, aToken.Token );
                    fAuthTokens.SetValue( aToken.TokenID, TWDAUTH_TOKENS.KeyUSER, ref token.USER, aToken.UserID );
                    fAuthTokens.Commit();
                    return true;
                }
                else {                                                      // token already exists
                    // should never happen
                    MessageBox.Show( Application.Current.MainWindow, "## Token already exists", "Could not add token", MessageBoxButton.OK, MessageBoxImage.Error );
                    return false;
                }
            }
        }

        public void MenuItem_SetNewPasswordForAccount_Click( object          sender,
                                                             RoutedEventArgs e ) {
            if( SelectedNormalUser is { } ) {
                OneQuestionDialog dlg = new OneQuestionDialog() {
                                                                    PasswordMode   = true,
                                                                    Owner          = Application.Current.MainWindow,
                                                                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                                                                    Title          = "New password",
                                                                    DialogQuestion = $"Do you want to set a new password for account {SelectedNormalUser.Name} from {SelectedNormalUser.Organization} with EMail {SelectedNormalUser.EMail}? " +
                                                                                     "This will force a new password set on the account..",
                                                                };
                if( dlg.ShowDialog().GetValueOrDefault() ) {
                    Guid userID = SelectedNormalUser.UserID;
                    TWDAUTH_USERS commitUser     = fAuthUsers.SetObject( userID );
                    fAuthUsers.SetValue( userID, TWDAUTH_USERS.KeyPWD, ref commitUser.PWD, PasswordToHashString( dlg.MainPasswordBox.Password ) );
                    fAuthUsers.SetValue( userID, TWDAUTH_USERS.KeyPWD_MODIFIED, ref commitUser.PWD_MODIFIED, DateTime.UtcNow.ToOADate() );
                    fAuthUsers.Commit();

                    fAuthUsers.OnObjectCommit( fAuthUsers, userID, commitUser, true );
                }
            }
        }

        private static string PasswordToHashString( string aPassword ) {
            string shaHash = BitConverter.ToString( System.Security.Cryptography.SHA256.HashData( System.Text.Encoding.UTF8.GetBytes( aPassword ) ) ).Replace( "-", "" ).ToLower();
            string bcryptHash = BCrypt.Net.BCrypt.HashPassword( shaHash );
            return bcryptHash;
        }

    }

}
