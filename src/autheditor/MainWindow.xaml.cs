/*
 * A window for administering the user accounts, group memberships and API tokens kept in three
 * shared collections, AUTH_USERS, AUTH_GROUPS and AUTH_TOKENS, reached through a TConnection.
 * Connect_OnConnect opens the connection, registers the three collections, hooks their commit and
 * delete events and calls Inquire on each. From then on the handlers sort users into NewUsers or
 * NormalUsers by STATE bit 4 and keep the group and token views current. User actions write to a
 * collection with SetObject or SetNoObject, SetValue and Commit. Several of them then invoke the
 * matching handler directly, so the window updates the same way it does for a change from
 * elsewhere. The bound ObservableCollections are guarded by locking on themselves, and most
 * changes to them are queued through Dispatcher.BeginInvoke so they run on the window's thread.
 */
using SELLEVEX;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace autheditor
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Accounts whose STATE lacks bit 4. The AUTH_USERS commit handler fills this list through
        /// GetOrCreateNewUser, and it is emptied on both connect and disconnect.
        /// </summary>
        public ObservableCollection<NewUser> NewUsers { get; } = new ObservableCollection<NewUser>();
        /// <summary>
        /// Accounts whose STATE has bit 4 set. NormalUser is accepted by IterateUsers under the
        /// constraint T : NewUser, so it derives from NewUser and shares Name, Organization, EMail
        /// and UserID with it.
        /// </summary>
        public ObservableCollection<NormalUser> NormalUsers { get; } = new ObservableCollection<NormalUser>();
        /// <summary>
        /// Holds distinct GROUP names from AUTH_GROUPS that contain the NewGroupName text. It also
        /// holds names added by Button_AddGroup_Click that do not yet have any record.
        /// </summary>
        public ObservableCollection<string> Groups { get; } = new ObservableCollection<string>();
        /// <summary>
        /// Backing field for NewGroupName. It starts empty, and every string contains the empty
        /// string, so all group names pass the filter until text is typed.
        /// </summary>
        private string fNewGroupName = "";
        public string NewGroupNamePlacement { get; } = "add group / filter groups";
        /// <summary>
        /// Members of SelectedGroup, with one GroupMember per AUTH_GROUPS record. Each
        /// GroupMember's GroupID is the key of that record, not a group name.
        /// </summary>
        public ObservableCollection<GroupMember> AccountsInGroup { get; } = new ObservableCollection<GroupMember>();
        /// <summary>
        /// NormalUsers not linked to SelectedGroup. Together with AccountsInGroup it splits the
        /// normal users for the group tab, and HandleSelectGroupUpdate rebuilds both lists.
        /// </summary>
        public ObservableCollection<NormalUser> AccountsNotInGroup { get; } = new ObservableCollection<NormalUser>();
        /// <summary>
        /// Tokens belonging to SelectedAccountForTokens. FillTokensForSelectedAccount rebuilds this
        /// list from scratch each time rather than patching single entries.
        /// </summary>
        public ObservableCollection<ApiToken> TokensForSelectedUser { get; } = new ObservableCollection<ApiToken>();
        public MainWindow()
        {
            InitializeComponent();
            // Setting the window itself as DataContext lets the XAML bindings resolve against the
            // collections and properties declared here.
            DataContext = this;
            // Restores the URI and history that the connect handler saved after the last
            // successful connection.
            Connect.URI = Properties.Settings.Default.Remote;
            Connect.URIHistory = Properties.Settings.Default.RemoteHistory;
        }
        private bool fIsTabControlEnabled;
        /// <summary>
        /// True after a successful connect or a recovered connection. False after a failed connect,
        /// a user disconnect or a lost connection; the last two cases are set through the
        /// dispatcher.
        /// </summary>
        public bool IsTabControlEnabled
        {
            get { return fIsTabControlEnabled; }
            set
            {
                fIsTabControlEnabled = value;
                NotifyPropertyChanged();
            }
        }
        private string? fSelectedGroup;
        /// <summary>
        /// The setter rebuilds AccountsInGroup and AccountsNotInGroup before notifying listeners,
        /// so bound views already see the filled lists. Assigning the current value again also
        /// rebuilds them, which the connect handler relies on.
        /// </summary>
        public string? SelectedGroup
        {
            get { return fSelectedGroup; }
            set
            {
                fSelectedGroup = value;
                HandleSelectGroupUpdate(value);
                NotifyPropertyChanged();
            }
        }
        public string NewGroupName
        {
            get { return fNewGroupName; }
            set
            {
                // FilterGroups needs the previous filter text to choose between pruning Groups and
                // rebuilding it. It must therefore run before the backing field is overwritten
                // with the new value.
                FilterGroups(fNewGroupName, value);
                fNewGroupName = value;
                NotifyPropertyChanged();
            }
        }
        public GroupMember? SelectedAccountInGroup { get; set; }
        public NormalUser? SelectedAccountNotInGroup { get; set; }
        public NormalUser? fSelectedAccountForTokens;
        /// <summary>
        /// The setter refreshes TokensForSelectedUser for the newly chosen account; a null account
        /// leaves that list empty.
        /// </summary>
        public NormalUser? SelectedAccountForTokens 
        { 
            get
            {
                return fSelectedAccountForTokens;
            }
            set 
            {
                fSelectedAccountForTokens = value;
                FillTokensForSelectedAccount(value);
            } 
        }
        /// <summary>
        /// Clears the token list and re-adds each AUTH_TOKENS entry whose USER equals the account's
        /// id. CREATED and EXPIRES are stored as OLE Automation dates and converted back here; for
        /// example, 1.5 becomes 31 Dec 1899 12:00.
        /// </summary>
        private void FillTokensForSelectedAccount(NormalUser? value)
        {
            TokensForSelectedUser.Clear();
            if (value != null)
            {
                // Locks the Objects dictionary of the collection, the same lock every other reader
                // and writer of the tokens in this window takes.
                lock (fAuthTokens.Objects)
                {
                    foreach (var kvp in fAuthTokens.Objects)
                    {
                        if (kvp.Value.USER.Equals(value.UserID))
                        {
                            TokensForSelectedUser.Add(new ApiToken(kvp.Key, value.UserID, DateTime.FromOADate(kvp.Value.CREATED), DateTime.FromOADate(kvp.Value.EXPIRES), kvp.Value.TOKEN));
                        }
                    }
                }
            }
        }
        public ApiToken? SelectedTokenForAccount { get; set; }
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the calling property's name, for example "SelectedGroup", when
        /// the method is called from a setter without an argument.
        /// </summary>
        protected void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] String? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// The connection and the data objects below it are set by Connect_OnConnect. They stay
        /// null until a connect attempt reaches the point where each is assigned.
        /// </summary>
        TConnection? fConnection;
        TWDData? fWDData;
        TWDBin? fBin;
        /// <summary>
        /// The three registered collections. Their Objects dictionaries map record ids to objects
        /// and are locked on whenever they are read here.
        /// </summary>
        TWDCollection<TWDAUTH_USERS>? fAuthUsers;
        TWDCollection<TWDAUTH_GROUPS>? fAuthGroups;
        TWDCollection<TWDAUTH_TOKENS>? fAuthTokens;
        private void Window_Closed(object sender, EventArgs e)
        {
            // The null-conditional call makes closing the window a no-op when no connection was
            // ever made.
            fConnection?.Disconnect();
        }
        /// <summary>
        /// Works as a toggle. With no connection it connects and wires up everything; with an
        /// existing connection it disconnects and resets the window.
        /// </summary>
        private void Connect_OnConnect(object aSender, UserControlConnection.ConnectURIEventArgs e)
        {
            // Cleared first, so a failed attempt leaves no stale data object behind.
            fWDData = null;
            if (fConnection == null)
            {
                fConnection = UserControlConnection.ConnectToIMBOnURI(e.URI,
                                            Properties.Settings.Default.ModelName,
                                            SELLEVEX.V.VERSION, "world", "",
                                            Properties.Settings.Default.ConnectionCertificate,
                                            Properties.Settings.Default.ConnectionCertificatePassword,
                                            Properties.Settings.Default.RootCertificate,
                                            Properties.Settings.Default.StrictCertificateCheck);
                // Setup goes on only if a connection object was created and Connect(true) returned
                // true; otherwise control falls to the failure code below.
                if (fConnection != null && fConnection.Connect(true))
                {
                    fConnection.StartHeartbeat();
                    fWDData = new TWDData(fConnection, "data");
                    fBin = fWDData.GetBin("AUTH", true);

                    //change text on connect button:
                    UserControlConnection? ctrl = aSender as UserControlConnection;
                    if (ctrl != null)
                        ctrl.ConnectCaption = "Disconnect";
                    //clear/init variables
                    lock (NewUsers)
                        NewUsers.Clear();
                    lock (NormalUsers)
                        NormalUsers.Clear();
                    lock (Groups)
                        Groups.Clear();
                    lock (AccountsInGroup)
                        AccountsInGroup.Clear();
                    lock (AccountsNotInGroup)
                        AccountsNotInGroup.Clear();


                    fConnection.StartHeartbeat();
                    // These handlers only toggle IsTabControlEnabled. They do not clear or reload
                    // any list.
                    fConnection.OnDisconnect += Connection_OnDisconnect;
                    fConnection.OnRecover += Connection_OnRecover;
                    //add handlers:
                    fAuthUsers = TWDAUTH_USERS.Register(fBin, "AUTH_USERS"); //get the collection
                    // Runs for each committed user record. It is also invoked directly after local
                    // edits so that both paths update the lists the same way.
                    fAuthUsers.OnObjectCommit += (TWDCollection<TWDAUTH_USERS> aCollection, Guid aID, TWDAUTH_USERS aObject, Boolean aFieldChanged) =>
                    {
                        // Bit 4 alone decides the list. For example, STATE 12 (4 and 8 set) is
                        // still a normal user, while STATE 8 goes to NewUsers.
                        if ((aObject.STATE & 4) != 0) //approved
                        {
                            RemoveFromNewUsers(aID);
                            // The user is filled in right away. If it is new, it only shows up in
                            // NormalUsers once the dispatcher runs the queued add.
                            NormalUser normalUser = GetOrCreateNormalUser(aID);
                            normalUser.FillFrom(aObject);
                            // An existing group-member entry for this user is refreshed instead of
                            // adding the user to AccountsNotInGroup. The return leaves only the
                            // lambda, after the first match.
                            Dispatcher.BeginInvoke(() =>
                            {
                                lock (AccountsInGroup)
                                {
                                    foreach (var acc in AccountsInGroup)
                                    {
                                        if (normalUser.UserID.Equals(acc.UserID))
                                        {
                                            acc.FillFrom(normalUser);
                                            return;
                                        }
                                    }
                                }
                                lock (AccountsNotInGroup)
                                {
                                    // Contains prevents a second copy when the same record is
                                    // committed again.
                                    if (!AccountsNotInGroup.Contains(normalUser))
                                    {
                                        AccountsNotInGroup.Add(normalUser);
                                    }
                                }
                            });
                            return;
                        }
                        //not approved:
                        NormalUser? removedNormalUser = RemoveFromNormalUsers(aID);
                        NewUser newUser = GetOrCreateNewUser(aID);
                        newUser.FillFrom(aObject);
                        RemoveFromGroups(aID, removedNormalUser);
                    };
                    // A deleted user record is removed from both user lists. Its group-member
                    // entries stay but are given the error color by RemoveFromGroups.
                    fAuthUsers.OnNoObject += (TWDCollection<TWDAUTH_USERS> aCollection, Guid aID) =>
                    {
                        RemoveFromNewUsers(aID);
                        RemoveFromNormalUsers(aID);
                        RemoveFromGroups(aID, null);
                    };
                    //fill with objects:
                    fAuthUsers.Inquire();

                    fAuthGroups = TWDAUTH_GROUPS.Register(fBin, "AUTH_GROUPS"); //get the collection
                    // Each committed membership record adds its group name if it is new and
                    // matches the filter. If that group is currently selected, it also shows the
                    // member.
                    fAuthGroups.OnObjectCommit += (TWDCollection<TWDAUTH_GROUPS> aCollection, Guid aID, TWDAUTH_GROUPS aObject, Boolean aFieldChanged) =>
                    {
                        Dispatcher.BeginInvoke(() =>
                        {
                            lock (Groups)
                            {
                                // Applies the same Contains test as FilterGroups, so a typed
                                // filter such as "adm" keeps the name "users" out of the list.
                                if (!Groups.Contains(aObject.GROUP) && aObject.GROUP.Contains(NewGroupName))
                                {
                                    Groups.Add(aObject.GROUP);
                                }
                            }
                            //are we selected on that group?
                            if (SelectedGroup != null && SelectedGroup.Equals(aObject.GROUP))
                            {//yes...
                                AddToAccountsInGroup(aID, aObject.USER);
                            }
                        });
                    };
                    // A deleted membership record removes its member entry and may also remove the
                    // group name once no records use it.
                    fAuthGroups.OnNoObject += (TWDCollection<TWDAUTH_GROUPS> aCollection, Guid aID) =>
                    {
                        RemoveFromAccountsInGroup(aID);
                    };
                    //fill with objects:
                    fAuthGroups.Inquire();

                    fAuthTokens = TWDAUTH_TOKENS.Register(fBin, "AUTH_TOKENS"); //get the collection
                    // Any token commit or deletion rebuilds the whole list for the selected
                    // account. This covers new, changed and removed tokens alike.
                    fAuthTokens.OnObjectCommit += (TWDCollection<TWDAUTH_TOKENS> aCollection, Guid aID, TWDAUTH_TOKENS aObject, Boolean aFieldChanged) =>
                    {
                        Dispatcher.BeginInvoke(() =>
                        {
                            FillTokensForSelectedAccount(SelectedAccountForTokens);
                        });
                    };
                    fAuthTokens.OnNoObject += (TWDCollection<TWDAUTH_TOKENS> aCollection, Guid aID) =>
                    {
                        Dispatcher.BeginInvoke(() =>
                        {
                            FillTokensForSelectedAccount(SelectedAccountForTokens);
                        });
                    };
                    //fill with objects:
                    fAuthTokens.Inquire();
                    // Re-assigning SelectedGroup runs HandleSelectGroupUpdate again for the
                    // current selection now that the collections are registered.
                    IsTabControlEnabled = true;
                    SelectedGroup = SelectedGroup;
                    //save state:
                    Properties.Settings.Default.Remote = e.URI;
                    Properties.Settings.Default.RemoteHistory = e.URIHistory;
                    Properties.Settings.Default.Save();
                    return;
                }
                //failed to connect
                IsTabControlEnabled = false;
                UserControlConnection? failedCtrl = aSender as UserControlConnection;
                if (failedCtrl != null)
                    failedCtrl.ConnectCaption = "Connect";
                return;
            }
            else
            {
                // Disconnect path: the data object is cleaned up before the connection is closed,
                // and both references are dropped so the next click connects afresh.
                fWDData?.Cleanup();
                fWDData = null;
                fConnection.Disconnect();
                fConnection = null;
                IsTabControlEnabled = false;
                //clear/init variables
                lock (NewUsers)
                    NewUsers.Clear();
                lock (NormalUsers)
                    NormalUsers.Clear();
                //change text on connect button:
                UserControlConnection? ctrl = aSender as UserControlConnection;
                if (ctrl != null)
                    ctrl.ConnectCaption = "Connect";
            }
        }
        private bool Connection_OnRecover(TConnection aConnection, Boolean aQuick)
        {
            // Queued because the property drives bound controls; aQuick is not used.
            Dispatcher.BeginInvoke(() =>
            {
                IsTabControlEnabled = true;
            });
            return true;
        }
        private bool Connection_OnDisconnect(TConnection aConnection)
        {
            Dispatcher.BeginInvoke(() =>
            {
                IsTabControlEnabled = false;
            });
            return true;
        }
        /// <summary>
        /// Returns the existing NormalUser with this id, or creates one. A new instance is returned
        /// immediately, but it joins NormalUsers only when the queued add runs on the dispatcher.
        /// </summary>
        private NormalUser GetOrCreateNormalUser(Guid aID)
        {
            lock (NormalUsers)
            {
                foreach (var user in NormalUsers)
                {
                    if (user.UserID == aID)
                    {
                        return user;
                    }
                }
                NormalUser newUser = new NormalUser(aID);
                Dispatcher.BeginInvoke(() =>
                {
                    lock (NormalUsers)
                    {
                        NormalUsers.Add(newUser);
                    }
                });
                return newUser;
            }
        }
        /// <summary>
        /// Returns the matching instance, or null if none is listed. The instance is returned at
        /// once while its removal from the list is queued.
        /// </summary>
        private NormalUser? RemoveFromNormalUsers(Guid aID)
        {
            lock (NormalUsers)
            {
                foreach (var user in NormalUsers)
                {
                    if (user.UserID == aID)
                    {
                        Dispatcher.BeginInvoke(() =>
                        {
                            lock (NormalUsers)
                            {
                                NormalUsers.Remove(user);
                            }
                        });
                        return user;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Takes a user out of AccountsNotInGroup, by instance when one is given and otherwise by
        /// id. Any entries for that user in AccountsInGroup are kept but marked with the error
        /// color.
        /// </summary>
        private void RemoveFromGroups(Guid aUserID, NormalUser? aOptionalNormalUser)
        {
            if (aOptionalNormalUser != null)
            {
                Dispatcher.BeginInvoke(() =>
                {
                    lock (AccountsNotInGroup)
                    {
                        AccountsNotInGroup.Remove(aOptionalNormalUser);
                    }
                });
            }
            else
            {
                // Matches are collected under the lock first, and removal is queued afterwards, so
                // the list is never changed while it is being enumerated.
                List<NormalUser> removeFromAccountsNotInGroup = new List<NormalUser>();
                lock (AccountsNotInGroup)
                {
                    foreach (var user in AccountsNotInGroup)
                    {
                        if (aUserID.Equals(user.UserID))
                        {
                            removeFromAccountsNotInGroup.Add(user);
                        }
                    }
                }
                Dispatcher.BeginInvoke(() =>
                {
                    lock (AccountsNotInGroup)
                    {
                        foreach (var user in removeFromAccountsNotInGroup)
                        {
                            AccountsNotInGroup.Remove(user);
                        }
                    }
                });
            }
            lock (AccountsInGroup)
            {
                foreach (var acc in AccountsInGroup)
                {
                    if (aUserID.Equals(acc.UserID))
                    {
                        // The entry stays visible so the membership record can still be removed
                        // from the group even though the account is no longer approved or no
                        // longer exists.
                        acc.StateColor = NewUser.StateErrorColor;
                    }
                }
            }
        }
        /// <summary>
        /// Adds a member entry for a committed membership record of the selected group. Nothing is
        /// added if an entry with the same record key is already shown.
        /// </summary>
        private void AddToAccountsInGroup(Guid aGroupID, Guid aUserID)
        {
            bool groupFound = false;
            lock (AccountsInGroup)
            {
                foreach (var AccountInGroup in AccountsInGroup)
                {
                    if (aGroupID.Equals(AccountInGroup.GroupID))
                    {
                        groupFound = true;
                        break;
                    }
                }
            }
            // Button_AddToGroup_Click adds its entry under the same id it commits, so when that
            // commit comes back through the handler, the entry is found here and not added twice.
            if (!groupFound)
            {
                lock (NormalUsers)
                {
                    foreach (var user in NormalUsers)
                    {
                        if (aUserID.Equals(user.UserID))
                        {
                            // For a known normal user, the entry copies that user's details, and
                            // the queued step moves the user from AccountsNotInGroup to
                            // AccountsInGroup.
                            GroupMember groupMember = new GroupMember(aGroupID, aUserID);
                            groupMember.FillFrom(user);
                            Dispatcher.BeginInvoke(() =>
                            {
                                lock (AccountsNotInGroup)
                                {
                                    AccountsNotInGroup.Remove(user);
                                }
                                lock (AccountsInGroup)
                                {
                                    AccountsInGroup.Add(groupMember);
                                }
                            });
                            return;
                        }
                    }
                    //user not found in NormalUsers
                    {
                        // Records pointing to no normal user get a placeholder. The "N" format
                        // shows the id as 32 hex digits without hyphens.
                        GroupMember groupMember = new GroupMember(aGroupID, aUserID)
                        {
                            Name = "unknown",
                            EMail = aUserID.ToString("N"),
                            StateColor = NewUser.StateErrorColor
                        };
                        Dispatcher.BeginInvoke(() =>
                        {
                            lock (AccountsInGroup)
                            {
                                AccountsInGroup.Add(groupMember);
                            }
                        });
                    }
                }
            }
        }
        /// <summary>
        /// Handles a deleted membership record. It removes the matching member entries, returns
        /// those users to AccountsNotInGroup, and drops the group name when nothing is left of it.
        /// </summary>
        private void RemoveFromAccountsInGroup(Guid aAuthGroupID)
        {
            TWDAUTH_GROUPS? authGroup = null;
            // The record is looked up now, before the queued work runs, and authGroup stays null
            // if the id is no longer in Objects.
            lock (fAuthGroups.Objects)
            {
                if (!fAuthGroups.Objects.TryGetValue(aAuthGroupID, out authGroup))
                    authGroup = null;
            }
            Dispatcher.BeginInvoke(() =>
            {
                List<GroupMember> removeFromAccountsInGroup = new List<GroupMember>();
                lock (AccountsInGroup)
                {
                    foreach (var accInGroup in AccountsInGroup)
                    {
                        if (aAuthGroupID.Equals(accInGroup.GroupID))
                        {
                            removeFromAccountsInGroup.Add(accInGroup);
                        }
                    }
                    // This branch is taken when the deleted record belonged to the group currently
                    // shown.
                    if (removeFromAccountsInGroup.Count > 0)
                    {
                        foreach (var removeMe in removeFromAccountsInGroup)
                        {
                            AccountsInGroup.Remove(removeMe);
                            //Im not 100% sure, why I check if the user is already in the AccountsNotInGroup list, but let's be careful
                            lock (NormalUsers)
                            {
                                foreach (var normalUser in NormalUsers)
                                {
                                    if (removeMe.UserID.Equals(normalUser.UserID))
                                    {
                                        lock (AccountsNotInGroup)
                                        {
                                            if (!AccountsNotInGroup.Contains(normalUser))
                                            {
                                                AccountsNotInGroup.Add(normalUser);
                                            }
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        // When the last member disappears, the selected group is dropped from
                        // Groups.
                        if (AccountsInGroup.Count == 0)
                        {
                            // The name is copied first because setting SelectedGroup to null also
                            // clears both account lists through HandleSelectGroupUpdate.
                            string selectedGroupElseFire = SelectedGroup;
                            SelectedGroup = null;
                            lock (Groups)
                            {
                                Groups.Remove(selectedGroupElseFire);
                            }
                        }
                    }
                    else if (authGroup != null)//group can be NULL if the user was just deleted
                    {
                        // This path is for a group that is not shown. It counts the other records
                        // with the same name; for example, with records A and B in "ops", deleting
                        // A leaves a count of 1 and the name stays, while later deleting B gives 0
                        // and removes it.
                        string groupName = authGroup.GROUP;
                        int groupNameCount = 0;
                        lock (fAuthGroups.Objects)
                        {
                            foreach (var kvp in fAuthGroups.Objects)
                            {
                                if (kvp.Value.GROUP.Equals(groupName))
                                {
                                    if (!kvp.Key.Equals(aAuthGroupID))
                                    {
                                        groupNameCount++;
                                    }
                                }
                            }
                        }
                        if (groupNameCount == 0)
                        {
                            SelectedGroup = null;
                            lock (Groups)
                            {
                                Groups.Remove(groupName);
                            }
                        }
                    }
                }
            });
        }
        /// <summary>
        /// Returns the NewUser with this id or creates one. As with normal users, a new instance is
        /// listed only when the queued add runs.
        /// </summary>
        private NewUser GetOrCreateNewUser(Guid aID)
        {
            lock (NewUsers)
            {
                foreach (var user in NewUsers) 
                {
                    if (user.UserID == aID)
                    {
                        return user;
                    }
                }
                NewUser newUser = new NewUser(aID);
                Dispatcher.BeginInvoke(() =>
                {
                    lock (NewUsers)
                    {
                        NewUsers.Add(newUser);
                    }
                });
                return newUser;
            }
        }
        private void RemoveFromNewUsers(Guid aID)
        {
            Dispatcher.BeginInvoke(() =>
            {
                lock (NewUsers)
                {
                    foreach (var user in NewUsers)
                    {
                        if (user.UserID == aID)
                        {
                            // Returning right after Remove ends the loop before the enumerator
                            // sees the changed list.
                            NewUsers.Remove(user);
                            return;
                        }
                    }
                }
            });
        }
        /// <summary>
        /// Stores the list view in the context menu's Tag. The menu-item handlers reach the menu
        /// through Parent and need the Tag to know which list's selection to act on.
        /// </summary>
        private void ListView_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            ListView? view = sender as ListView;
            if (view != null)
            {
                ContextMenu? menu = view.ContextMenu;
                if (menu != null)
                {
                    menu.Tag = view;
                }
            }
        }
        private void MenuItem_ApproveAccount_Click(object sender, RoutedEventArgs e)
        {
            MenuItem? menuItem = sender as MenuItem;
            if (menuItem != null)
            {
                ContextMenu? contextMenu = menuItem.Parent as ContextMenu;
                if (contextMenu != null)
                {
                    ListView? listView = contextMenu.Tag as ListView;
                    if (listView != null)
                    {
                        // IterateUsers asks for confirmation and calls ApproveAccount for each
                        // selected NewUser.
                        IterateUsers<NewUser>(listView, ApproveAccount, "Approve new account", "approve");
                    }
                }
            }
        }
        /// <summary>
        /// Sets bit 4 and commits, then moves the account into NormalUsers locally instead of
        /// waiting for the commit handler.
        /// </summary>
        private void ApproveAccount(NewUser aNewUser)
        {
            Guid userID = aNewUser.UserID;
            TWDAUTH_USERS authUser = fAuthUsers.SetObject(userID);
            // The compound assignment updates STATE on the returned object and passes the result;
            // for example, 8 becomes 12.
            fAuthUsers.SetValue(userID, TWDAUTH_USERS.KeySTATE, ref authUser.STATE, authUser.STATE |= 4);
            fAuthUsers.Commit();
            RemoveFromNewUsers(userID);
            NormalUser normalUser = GetOrCreateNormalUser(userID);
            normalUser.FillFrom(authUser);
            // An account already shown as a group member only has its entry refreshed. Otherwise
            // it is queued into AccountsNotInGroup.
            lock (AccountsInGroup)
            {
                foreach (var acc in AccountsInGroup)
                {
                    if (normalUser.UserID.Equals(acc.UserID))
                    {
                        acc.FillFrom(normalUser);
                        return;
                    }
                }
            }
            Dispatcher.BeginInvoke(() =>
            {
                lock (AccountsNotInGroup)
                {
                    AccountsNotInGroup.Add(normalUser);
                }
            });
        }
        private void MenuItem_RemoveAccount_Click(object sender, RoutedEventArgs e)
        {
            MenuItem? menuItem = sender as MenuItem;
            if (menuItem != null)
            {
                ContextMenu? contextMenu = menuItem.Parent as ContextMenu;
                if (contextMenu != null)
                {
                    ListView? listView = contextMenu.Tag as ListView;
                    if (listView != null)
                    {
                        // Only NewUser items are acted on, so this menu deletes accounts that are
                        // still awaiting approval.
                        IterateUsers<NewUser>(listView, RemoveAccount, "Remove new account", "remove");
                    }
                }
            }
        }
        private void RemoveAccount(NewUser aNewUser)
        {
            Guid userID = aNewUser.UserID;
            // Deletes the record and commits. The local lists are then cleaned up the same way as
            // for a deletion coming from elsewhere.
            fAuthUsers.SetNoObject(userID);
            fAuthUsers.Commit();
            RemoveFromNewUsers(userID);
            RemoveFromGroups(userID, null);
        }
        private void MenuItem_AddAccount_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is written unless the dialog returns true.
            AddAccountWindow addWindow = new AddAccountWindow();
            if (addWindow.ShowDialog() == true)
            {
                // Each added account gets a fresh random id as its record key.
                Guid newUserID = Guid.NewGuid();
                TWDAUTH_USERS authUser = fAuthUsers.SetObject(newUserID);
                fAuthUsers.SetValue(newUserID, TWDAUTH_USERS.KeyNAME, ref authUser.NAME, addWindow.AccountName.Text);
                fAuthUsers.SetValue(newUserID, TWDAUTH_USERS.KeyORGANIZATION, ref authUser.ORGANIZATION, addWindow.Organization.Text);
                fAuthUsers.SetValue(newUserID, TWDAUTH_USERS.KeyEMAIL, ref authUser.EMAIL, addWindow.EMail.Text);
                fAuthUsers.SetValue(newUserID, TWDAUTH_USERS.KeyPWD, ref authUser.PWD, PasswordToHashString(addWindow.Password.Password)); //no new password feature since we can always add a new account here...
                // The account starts with only bit 8, the flag DisableAccount sets and
                // EnableAccount clears. Without bit 4, the commit handler files it under NewUsers.
                fAuthUsers.SetValue(newUserID, TWDAUTH_USERS.KeySTATE, ref authUser.STATE, 8);
                // CREATED uses local time here, while token and password timestamps elsewhere use
                // UtcNow.
                fAuthUsers.SetValue(newUserID, TWDAUTH_USERS.KeyCREATED, ref authUser.CREATED, DateTime.Now.ToOADate());
                fAuthUsers.Commit();
                // Invokes the handler directly so the new account appears without waiting for a
                // remote commit.
                fAuthUsers.OnObjectCommit(fAuthUsers, newUserID, authUser, true);
            }
        }
        private void MenuItem_DisableAccount_Click(object sender, RoutedEventArgs e)
        {
            MenuItem? menuItem = sender as MenuItem;
            if (menuItem != null)
            {
                ContextMenu? contextMenu = menuItem.Parent as ContextMenu;
                if (contextMenu != null)
                {
                    ListView? listView = contextMenu.Tag as ListView;
                    if (listView != null)
                    {
                        IterateUsers<NormalUser>(listView, DisableAccount, "Disable account", "disable");
                    }
                }
            }
        }
        private void DisableAccount(NormalUser aNormalUser)
        {
            Guid userID = aNormalUser.UserID;
            TWDAUTH_USERS authUser = fAuthUsers.SetObject(userID);
            // Sets bit 8 while keeping the other bits; for example, 4 becomes 12, and the account
            // stays approved.
            fAuthUsers.SetValue(userID, TWDAUTH_USERS.KeySTATE, ref authUser.STATE, authUser.STATE |= 8);
            fAuthUsers.Commit();
            // The local user and any group-member entry for it are refreshed from the committed
            // object.
            aNormalUser.FillFrom(authUser);
            lock (AccountsInGroup)
            {
                foreach (var acc in AccountsInGroup)
                {
                    if (aNormalUser.UserID.Equals(acc.UserID))
                    {
                        acc.FillFrom(aNormalUser);
                        return;
                    }
                }
            }
        }
        private void MenuItem_EnableAccount_Click(object sender, RoutedEventArgs e)
        {
            MenuItem? menuItem = sender as MenuItem;
            if (menuItem != null)
            {
                ContextMenu? contextMenu = menuItem.Parent as ContextMenu;
                if (contextMenu != null)
                {
                    ListView? listView = contextMenu.Tag as ListView;
                    if (listView != null)
                    {
                        IterateUsers<NormalUser>(listView, EnableAccount, "Enable account", "enable");
                    }
                }
            }
        }
        private void EnableAccount(NormalUser aNormalUser)
        {
            Guid userID = aNormalUser.UserID;
            TWDAUTH_USERS authUser = fAuthUsers.SetObject(userID);
            // Clears bit 8 while keeping the other bits; for example, STATE 12 becomes 4.
            fAuthUsers.SetValue(userID, TWDAUTH_USERS.KeySTATE, ref authUser.STATE, authUser.STATE &= ~8); //remove flag
            fAuthUsers.Commit();
            aNormalUser.FillFrom(authUser);
            lock (AccountsInGroup)
            {
                foreach (var acc in AccountsInGroup)
                {
                    if (aNormalUser.UserID.Equals(acc.UserID))
                    {
                        acc.FillFrom(aNormalUser);
                        return;
                    }
                }
            }
        }
        private void MenuItem_ResetAccount_Click(object sender, RoutedEventArgs e)
        {
            MenuItem? menuItem = sender as MenuItem;
            if (menuItem != null)
            {
                ContextMenu? contextMenu = menuItem.Parent as ContextMenu;
                if (contextMenu != null)
                {
                    ListView? listView = contextMenu.Tag as ListView;
                    if (listView != null)
                    {
                        // The extra warning text is shown only in the single-account prompt,
                        // because the multi-selection prompt states just the count.
                        IterateUsers<NormalUser>(listView, ResetAccount, "Reset account", "reset", "This will remove all access rights and tokens and mark the account as new...");
                    }
                }
            }
        }
        /// <summary>
        /// Deletes every membership record and token of the account, then clears all STATE bits
        /// except 2. The account then lacks bit 4 and goes back into NewUsers.
        /// </summary>
        private void ResetAccount(NormalUser aNormalUser)
        {
            Guid userID = aNormalUser.UserID;
            // The ids are collected under the lock first and deleted afterwards, so Objects is not
            // changed during its own enumeration.
            List<Guid> groupsToDelete = new List<Guid>();
            groupsToDelete.Clear();
            lock (fAuthGroups.Objects)
            {
                foreach (var kvp in fAuthGroups.Objects)
                {
                    if (kvp.Value.USER.Equals(userID))
                    {
                        groupsToDelete.Add(kvp.Key);
                    }
                }
            }
            // Each deletion is committed on its own, and OnNoObject is invoked directly so the
            // group view updates at once.
            foreach (var group in groupsToDelete)
            {
                fAuthGroups.SetNoObject(group);
                fAuthGroups.Commit();
                fAuthGroups.OnNoObject(fAuthGroups, group);
            }
            // The same list is reused for the token ids.
            groupsToDelete.Clear();
            lock (fAuthTokens.Objects)
            {
                foreach (var kvp in fAuthTokens.Objects)
                {
                    if (kvp.Value.USER.Equals(userID))
                    {
                        groupsToDelete.Add(kvp.Key);
                    }
                }
            }
            foreach (var group in groupsToDelete)
            {
                fAuthTokens.SetNoObject(group);
                fAuthTokens.Commit();
                fAuthTokens.OnNoObject(fAuthTokens, group);
            }
            TWDAUTH_USERS authUser = fAuthUsers.SetObject(userID);
            // Keeps only bit 2; for example, STATE 14 (2, 4 and 8 set) becomes 2 and STATE 12
            // becomes 0.
            fAuthUsers.SetValue(userID, TWDAUTH_USERS.KeySTATE, ref authUser.STATE, authUser.STATE & 2);
            fAuthUsers.Commit();
            // Invoking the handler directly moves the account from NormalUsers to NewUsers and
            // flags any group-member entries.
            fAuthUsers.OnObjectCommit(fAuthUsers, userID, authUser, true);
        }
        private void MenuItem_SetNewPasswordForAccount_Click(object sender, RoutedEventArgs e)
        {
            MenuItem? menuItem = sender as MenuItem;
            if (menuItem != null)
            {
                ContextMenu? contextMenu = menuItem.Parent as ContextMenu;
                if (contextMenu != null)
                {
                    ListView? listView = contextMenu.Tag as ListView;
                    if (listView != null)
                    {
                        // Unlike the other menu actions there is no batch prompt here; each
                        // selected normal user gets its own password dialog.
                        foreach (var user in listView.SelectedItems)
                        {
                            NormalUser? normalUser = user as NormalUser;
                            if (normalUser != null)
                            {
                                NewPassword(normalUser);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Asks for a password in a dialog owned by the main window. On confirmation it stores the
        /// hash and a fresh PWD_MODIFIED time, then runs the commit handler locally.
        /// </summary>
        private void NewPassword(NormalUser aNormalUser)
        {
            OneQuestionDialog dlg = new OneQuestionDialog()
            {
                PasswordMode = true,
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Title = "New password",
                DialogQuestion = $"Do you want to set a new password for account {aNormalUser.Name} from {aNormalUser.Organization} with EMail {aNormalUser.EMail}? " +
                    $"This will force a new password set on the account.."
            };
            if (dlg.ShowDialog() == true)
            {
                Guid userID = aNormalUser.UserID;
                TWDAUTH_USERS authUser = fAuthUsers.SetObject(userID);
                // The dialog's password goes through the same two-step hash used when creating
                // accounts.
                fAuthUsers.SetValue(userID, TWDAUTH_USERS.KeyPWD, ref authUser.PWD, PasswordToHashString(dlg.MainPasswordBox.Password));
                fAuthUsers.SetValue(userID, TWDAUTH_USERS.KeyPWD_MODIFIED, ref authUser.PWD_MODIFIED, DateTime.UtcNow.ToOADate()); //IMPORTANT! causes the user to need to change his initial password
                fAuthUsers.Commit();
                fAuthUsers.OnObjectCommit(fAuthUsers, userID, authUser, true);
            }
        }
        private static string PasswordToHashString(String aPassword)
        {
            // Lowercase hex of the SHA-256 digest of the UTF-8 bytes, always 64 characters long
            // whatever the password length.
            string sha256 = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(aPassword))).ToLower();
            // BCrypt hashes that hex string with a generated salt. The fixed 64-character input
            // stays below BCrypt's 72-byte input limit.
            return BCrypt.Net.BCrypt.HashPassword(sha256);
        }
        /// <summary>
        /// Confirms and then applies an action to the selected items of a list. Items that are not
        /// of type T are skipped, and the No button is the default in both prompts.
        /// </summary>
        private static void IterateUsers<T>(ListView aListView, Action<T> aAction, String aTitle, String aActionDescription, String aActionWarning = "") where T : NewUser
        {
            if (aListView.SelectedItems.Count > 0)
            {
                // A single selection gets a prompt naming the account together with the optional
                // warning.
                if (aListView.SelectedItems.Count == 1)
                {
                    T? User = aListView.SelectedItem as T;
                    if (User != null)
                    {
                        if (MessageBox.Show($"Do you want to {aActionDescription} account {User.Name} from {User.Organization} with EMail {User.EMail}? " +
                                            $"{aActionWarning}",
                                aTitle,
                                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
                        {
                            aAction(User);
                        }
                    }
                }
                else
                {
                    // Several selected items get one prompt giving only their count, for example
                    // "remove 3 selected accounts".
                    if (MessageBox.Show($"Do you want to {aActionDescription} {aListView.SelectedItems.Count} selected accounts?",
                            aTitle,
                            MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
                    {
                        foreach (var obj in aListView.SelectedItems)
                        {
                            T? User = obj as T;
                            if (User!=null)
                            {
                                aAction(User);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Rebuilds both account lists for a group name. All normal users start out as not in the
        /// group, and each AUTH_GROUPS record carrying that name moves its user into
        /// AccountsInGroup.
        /// </summary>
        private void HandleSelectGroupUpdate(string? aNewGroup)
        {
            lock (AccountsNotInGroup)
            {
                AccountsNotInGroup.Clear();
            }
            lock (AccountsInGroup)
            {
                AccountsInGroup.Clear();
            }
            // A null or empty name leaves both lists empty, which is how clearing the selection
            // resets the group tab.
            if (!String.IsNullOrEmpty(aNewGroup))
            {
                lock (AccountsNotInGroup)
                {
                    lock (NormalUsers)
                    {
                        foreach (var normalUser in NormalUsers)
                        {
                            AccountsNotInGroup.Add(normalUser);
                        }
                    }
                }
                lock (fAuthGroups.Objects)
                {
                    foreach (var kvp in fAuthGroups.Objects)
                    {
                        // Group names are compared exactly here, unlike the Contains filter used
                        // for the Groups list.
                        if (aNewGroup.Equals(kvp.Value.GROUP))
                        {
                            bool normalUserFound = false;
                            lock (AccountsNotInGroup)
                            {
                                foreach (var normalUser in AccountsNotInGroup)
                                {
                                    if (kvp.Value.USER.Equals(normalUser.UserID))
                                    {
                                        // The break right after Remove stops the loop before the
                                        // enumerator sees the changed list.
                                        AccountsNotInGroup.Remove(normalUser); //remove...
                                        GroupMember groupMember = new GroupMember(kvp.Key, normalUser.UserID); //create...
                                        groupMember.FillFrom(normalUser);

                                        lock (AccountsInGroup)//add it
                                        {
                                            AccountsInGroup.Add(groupMember);
                                        }

                                        normalUserFound = true;
                                        break;
                                    }
                                }
                            }
                            //cannot find the user in normal users, then add him as unknown and error color:
                            if (!normalUserFound)
                            {
                                // A user found only in AUTH_USERS, for example one not yet
                                // approved, is shown with their details but in the error color.
                                lock (fAuthUsers.Objects)
                                {
                                    if (fAuthUsers.Objects.TryGetValue(kvp.Value.USER, out var outUser))
                                    {
                                        GroupMember groupMember = new GroupMember(kvp.Key, kvp.Value.USER);  //create...
                                        groupMember.FillFrom(outUser);
                                        groupMember.StateColor = NewUser.StateErrorColor;
                                        lock (AccountsInGroup)//add it
                                        {
                                            AccountsInGroup.Add(groupMember);
                                        }
                                    }
                                    else
                                    {
                                        // A record whose user exists nowhere gets the same
                                        // placeholder entry as in AddToAccountsInGroup.
                                        GroupMember groupMember = new GroupMember(kvp.Key, kvp.Value.USER)
                                        {
                                            Name = "unknown",
                                            EMail = kvp.Value.USER.ToString("N"),
                                            StateColor = NewUser.StateErrorColor
                                        };
                                        lock (AccountsInGroup)//add it
                                        {
                                            AccountsInGroup.Add(groupMember);
                                        }
                                    }
                                    
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Keeps Groups in line with the filter text by pruning or rebuilding. For example, going
        /// from "ad" to "adm" only narrows, so names without "adm" are removed; going from "adm" to
        /// "ad" rebuilds from AUTH_GROUPS.
        /// </summary>
        private void FilterGroups(string aPrevGroupFilter, string aNewGroupName)
        {
            lock (Groups)
            {
                // Narrowing is detected when the new text contains the old one, such as "" to "a"
                // or "ad" to "adm". Any other change may admit names that were filtered out
                // earlier, so the list is rebuilt.
                if (!aNewGroupName.Contains(aPrevGroupFilter))
                {//new list...
                    Groups.Clear();
                    lock (fAuthGroups.Objects)
                    {
                        foreach (var kvp in fAuthGroups.Objects)
                        {
                            if (!Groups.Contains(kvp.Value.GROUP) && kvp.Value.GROUP.Contains(aNewGroupName))
                            {
                                Groups.Add(kvp.Value.GROUP);
                            }
                        }
                    }
                }
                else
                {//reduce the selection which is still ok!
                    // Names are collected first and removed afterwards, so Groups is not changed
                    // while it is being enumerated.
                    List<string> removeMe = new List<string>();
                    foreach (var grp in Groups)
                    {
                        if (!grp.Contains(aNewGroupName))
                        {
                            removeMe.Add(grp);
                        }
                    }
                    foreach (var rem in removeMe)
                    {
                        Groups.Remove(rem);
                    }
                }
            }
        }
        /// <summary>
        /// Adds the selected account to the selected group, updating the lists first and then
        /// committing a new membership record under a new id.
        /// </summary>
        private void Button_AddToGroup_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedGroup != null && SelectedAccountNotInGroup != null)
            {
                Guid userID = SelectedAccountNotInGroup.UserID;
                // The new GUID serves both as the record key and as the entry's GroupID.
                // AddToAccountsInGroup relies on this to recognise the echoed commit.
                GroupMember groupMember = new GroupMember(Guid.NewGuid(), userID); //create...
                groupMember.FillFrom(SelectedAccountNotInGroup);
                lock (AccountsInGroup)
                {
                    AccountsInGroup.Add(groupMember);
                }
                lock (AccountsNotInGroup)
                {
                    AccountsNotInGroup.Remove(SelectedAccountNotInGroup);
                }
                TWDAUTH_GROUPS authGroup = fAuthGroups.SetObject(groupMember.GroupID);
                fAuthGroups.SetValue(groupMember.GroupID, TWDAUTH_GROUPS.KeyGROUP, ref authGroup.GROUP, SelectedGroup);
                fAuthGroups.SetValue(groupMember.GroupID, TWDAUTH_GROUPS.KeyUSER, ref authGroup.USER, userID);
                fAuthGroups.Commit();
            }
        }
        /// <summary>
        /// Moves the selected member back to AccountsNotInGroup if that user is a normal user,
        /// removes the entry, and deletes its membership record.
        /// </summary>
        private void Button_RemoveFromGroup_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedAccountInGroup != null)
            {
                Guid groupID = SelectedAccountInGroup.GroupID;
                lock (AccountsNotInGroup)
                {
                    lock (NormalUsers) //add me back if I'm not in it anyways...
                    {
                        foreach (var nGm in NormalUsers)
                        {
                            if (SelectedAccountInGroup.UserID.Equals(nGm.UserID))
                            {
                                if (!AccountsNotInGroup.Contains(nGm))
                                {
                                    AccountsNotInGroup.Add(nGm);
                                }
                                break;
                            }
                        }
                    }
                }
                lock (AccountsInGroup)
                {
                    AccountsInGroup.Remove(SelectedAccountInGroup);
                }
                // The record is found by the entry's GroupID, which is the record key and not the
                // group name.
                fAuthGroups.SetNoObject(groupID);
                fAuthGroups.Commit();
            }
        }
        /// <summary>
        /// Adds a typed group name to Groups and selects it. The name is not stored anywhere until
        /// a member is added, because a group exists only as membership records.
        /// </summary>
        private void Button_AddGroup_Click(object sender, RoutedEventArgs e)
        {
            if (!String.IsNullOrEmpty(NewGroupName))
            {
                // Names without any AUTH_GROUPS record, such as an earlier added name that never
                // got a member, are dropped first.
                RemoveEmptyGroups();
                lock (Groups)
                {
                    if (!Groups.Contains(NewGroupName))
                    {
                        Groups.Add(NewGroupName);
                        // Selecting the new name rebuilds the lists, so every normal user appears
                        // as not in the group.
                        SelectedGroup = NewGroupName;
                    }
                }
            }
        }
        /// <summary>
        /// Asks first, with No as the default. It then deletes every membership record with the
        /// selected name in a single commit and removes the name.
        /// </summary>
        private void Button_RemoveGroup_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedGroup != null &&
                MessageBox.Show("Remove group " + SelectedGroup + "?\nThis action cannot be undone!",
                        "Remove group",
                        MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                // The name is copied because setting SelectedGroup to null at the end clears it.
                string groupName = SelectedGroup;
                List<Guid> groups = new List<Guid>();
                lock (fAuthGroups.Objects)
                {
                    foreach (var kvp in fAuthGroups.Objects)
                    {
                        if (groupName.Equals(kvp.Value.GROUP))
                        {
                            groups.Add(kvp.Key);
                        }
                    }
                }
                foreach (var group in groups)
                {
                    fAuthGroups.SetNoObject(group);
                }
                fAuthGroups.Commit();
                lock (Groups)
                {
                    Groups.Remove(groupName);
                }
                SelectedGroup = null;
            }
        }
        /// <summary>
        /// Removes from Groups every name that no AUTH_GROUPS record uses. Both locks are held so
        /// the list and the records cannot change during the check.
        /// </summary>
        private void RemoveEmptyGroups()
        {
            lock (Groups)
            {
                List<string> removeGroups = new List<string>();
                lock (fAuthGroups.Objects)
                {
                    foreach (var group in Groups)
                    {
                        bool groupFound = false;
                        foreach (var kvp in fAuthGroups.Objects)
                        {
                            if (group.Equals(kvp.Value.GROUP))
                            {
                                groupFound = true;
                                break;
                            }
                        }
                        if (!groupFound)
                        {
                            removeGroups.Add(group);
                        }
                    }
                }
                foreach (var group in removeGroups)
                {
                    Groups.Remove(group);
                }
            }
        }
        private void MenuItem_Token_Add_Year_click(object sender, RoutedEventArgs e)
        {
            if (SelectedTokenForAccount != null)
            {
                // The year, month, week and day items extend from the token's current expiry
                // rather than from now, then write the new value to AUTH_TOKENS.
                SelectedTokenForAccount.SetExpiration(SelectedTokenForAccount.Expires.AddYears(1));
                UpdateTokenCollectionExpiration(SelectedTokenForAccount);
            }
        }
        private void MenuItem_Token_Add_Month_click(object sender, RoutedEventArgs e)
        {
            if (SelectedTokenForAccount != null)
            {
                SelectedTokenForAccount.SetExpiration(SelectedTokenForAccount.Expires.AddMonths(1));
                UpdateTokenCollectionExpiration(SelectedTokenForAccount);
            }
        }
        private void MenuItem_Token_Add_Week_click(object sender, RoutedEventArgs e)
        {
            if (SelectedTokenForAccount != null)
            {
                SelectedTokenForAccount.SetExpiration(SelectedTokenForAccount.Expires.AddDays(7));
                UpdateTokenCollectionExpiration(SelectedTokenForAccount);
            }
        }
        private void MenuItem_Token_Add_Day_click(object sender, RoutedEventArgs e)
        {
            if (SelectedTokenForAccount != null)
            {
                SelectedTokenForAccount.SetExpiration(SelectedTokenForAccount.Expires.AddDays(1));
                UpdateTokenCollectionExpiration(SelectedTokenForAccount);
            }
        }
        private void MenuItem_Token_Expire_in_1_Hour_click(object sender, RoutedEventArgs e)
        {
            if (SelectedTokenForAccount != null)
            {
                // This item and the next one count from the current UTC time, so they can shorten
                // a token as well as lengthen it.
                SelectedTokenForAccount.SetExpiration(DateTime.UtcNow.AddHours(1));
                UpdateTokenCollectionExpiration(SelectedTokenForAccount);
            }
        }
        private void MenuItem_Token_Expire_now_click(object sender, RoutedEventArgs e)
        {
            if (SelectedTokenForAccount != null)
            {
                SelectedTokenForAccount.SetExpiration(DateTime.UtcNow);
                UpdateTokenCollectionExpiration(SelectedTokenForAccount);
            }
        }
        private void MenuItem_Token_Copy_To_Clipboard_click(object sender, RoutedEventArgs e)
        {
            if (SelectedTokenForAccount != null)
            {
                // Builds JSON with the account email, the token value, a local-time expiry in
                // "yyyy-MM-dd HH:mm:ss" format and an empty "request" object, then places it on
                // the clipboard.
                JObject j = new JObject { { "email", SelectedAccountForTokens.EMail }, { "token", SelectedTokenForAccount.Token }, { "expiration_reminder", SelectedTokenForAccount.Expires.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") } };
                j.Add("request", new JObject());
                Clipboard.SetText(j.ToString());
            }
        }
        private void MenuItem_Create_API_Token_click(object sender, RoutedEventArgs e)
        {
            if (SelectedAccountForTokens != null)
            {
                // A new token gets its own record id and a separate random GUID string as its
                // value. It is valid for seven days from now, counted in UTC.
                ApiToken token = new ApiToken(Guid.NewGuid(), SelectedAccountForTokens.UserID, DateTime.UtcNow, DateTime.UtcNow.AddDays(7), Guid.NewGuid().ToString());
                // The token is shown in the list only after the store accepted it.
                if (AddTokenToCollection(token))
                {
                    TokensForSelectedUser.Add(token);
                }
            }
        }
        /// <summary>
        /// Writes a token's Expires to its AUTH_TOKENS record as an OLE Automation date. It returns
        /// false and shows an error if no record with that id exists.
        /// </summary>
        private bool UpdateTokenCollectionExpiration(ApiToken aToken)
        {
            lock (fAuthTokens.Objects)
            {
                if (fAuthTokens.Objects.TryGetValue(aToken.TokenID, out var value))
                {
                    fAuthTokens.SetValue(aToken.TokenID, TWDAUTH_TOKENS.KeyEXPIRES, ref value.EXPIRES, aToken.Expires.ToOADate());
                    fAuthTokens.Commit();
                    return true;
                }
                else
                {
                    MessageBox.Show(Owner, "## Could not find token in collection to update", "Could not update token", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
            }
        }
        /// <summary>
        /// Creates the AUTH_TOKENS record with all four fields and commits once. It refuses, with
        /// an error box, an id that already exists.
        /// </summary>
        private bool AddTokenToCollection(ApiToken aToken)
        {
            lock (fAuthTokens.Objects)
            {
                if (!fAuthTokens.Objects.TryGetValue(aToken.TokenID, out var value))
                {
                    value = fAuthTokens.SetObject(aToken.TokenID);
                    fAuthTokens.SetValue(aToken.TokenID, TWDAUTH_TOKENS.KeyEXPIRES, ref value.EXPIRES, aToken.Expires.ToOADate());
                    fAuthTokens.SetValue(aToken.TokenID, TWDAUTH_TOKENS.KeyCREATED, ref value.CREATED, aToken.Created.ToOADate());
                    fAuthTokens.SetValue(aToken.TokenID, TWDAUTH_TOKENS.KeyTOKEN, ref value.TOKEN, aToken.Token);
                    fAuthTokens.SetValue(aToken.TokenID, TWDAUTH_TOKENS.KeyUSER, ref value.USER, aToken.UserID);
                    fAuthTokens.Commit();
                    return true;
                }
                else
                {
                    MessageBox.Show(Owner, "## Token already exists", "Could not add token", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
            }
        }
        private void ListView_AccountsInGroup_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A left-button double-click acts like the remove button for the list it happened in.
            if (e.LeftButton == MouseButtonState.Pressed && e.ClickCount == 2)
            {
                Button_RemoveFromGroup_Click(sender, e);
            }
        }
        private void ListView_AccountsNotInGroup_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A left-button double-click acts like the add button, using the selected group and
            // account.
            if (e.LeftButton == MouseButtonState.Pressed && e.ClickCount == 2)
            {
                Button_AddToGroup_Click(sender, e);
            }
        }

    }
}
