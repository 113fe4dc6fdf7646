/*
 * Runs the window's sign-in flow as a set of state objects from MainWindowState, each assigned to
 * DataContext so the XAML can show the matching screen. A build for which OEM.isMimera() is true
 * first goes through EULA acceptance and a licence check. Every build then connects to a server
 * URL, and continues to a logged-out screen, password or two-person emergency sign-in, and the
 * logged-in VersionControl view. Handlers pass their sender to withTag with the state type they
 * expect, and build a new state object on every change rather than editing the current one. An
 * optional local demo server is kept as a child process in demoServer.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CALTADEX.CALVORIX.VersionControl.Comms;
using CALTADEX.f;
using static CALTADEX.f.ui;
using CALTADEX.UIKit;

namespace CALTADEX.CALVORIX.VersionControl
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region - State & utils -

        /// <summary>
        /// Child process started by onStartDemoServer. It stays null until then and is killed on
        /// window close or before a new demo server starts.
        /// </summary>
        private Process demoServer = null;

        public MainWindow()
        {
            // These resources must exist before InitializeComponent, because the Disconnected
            // template binds its demo-server link to "invisibleInIQTL" as a DynamicResource. In a
            // Mimera build the link is collapsed.
            Resources.Add("visibleInIQTL", OEM.isMimera() ? Visibility.Visible : Visibility.Collapsed);
            Resources.Add("invisibleInIQTL", OEM.isMimera() ? Visibility.Collapsed : Visibility.Visible);

            InitializeComponent();

            // The title is the OEM suite name followed by the version string, separated by a
            // space.
            Title = OEM.SuiteName + " " + vc.App.version();
            // A Mimera build must pass the EULA and the licence check before any connection
            // attempt. Other builds go straight to the stored server url.
            if (OEM.isMimera())
            {
                showEULA();
            }
            else
            {
                connectToSecureFolder(MachineDefs.url);
            }
            // The demo server is killed when the window closes, but only if it was started and is
            // still running.
            Closing += (_,__) =>
            {
                if(demoServer!=null && !demoServer.HasExited)
                {
                    demoServer.Kill();
                }
            };
        }

        /// <summary>
        /// Replaces the whole DataContext with a freshly built state object. Several methods below
        /// assign DataContext directly to the same effect.
        /// </summary>
        private void setState(object st)
        {
            DataContext = st;
        }

        private void onConnectToSecureFolder(object sender, RoutedEventArgs e)
        {
            sender.withTag<MainWindowState.Disconnected>(st => connectToSecureFolder(st.url));
        }

        /// <summary>
        /// Any exception from Client.connect becomes null. connectToSecureFolder then reports every
        /// connection failure with the same "Cannot connect to server" text, and its own catch only
        /// sees later errors.
        /// </summary>
        private async Task<Comms.Client> tryConnect(string url)
        {
            try
            {
                return await Comms.Client.connect(url);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// If the EULA has not been accepted, the window stops at the PresentEULA screen.
        /// onAcceptEULA then resumes the flow by calling checkLicense.
        /// </summary>
        private void showEULA()
        {
            if (!EULA.acceptedEULA())
            {
                DataContext = new MainWindowState.PresentEULA();
                return;
            }
            checkLicense();
        }

        /// <summary>
        /// Every path ends in a new state. A missing licence config file or a null config gives
        /// BadLicense with no error text, and a licence rejection gives BadLicense with its
        /// message. Only a check that completes without throwing goes on to connect to
        /// MachineDefs.url.
        /// </summary>
        private async void checkLicense()
        {
            var st = new MainWindowState.CheckingLicense();
            DataContext = st;
            try
            {
                var path = FlexNetLicense.licenseFileConfigPath();
                if(!File.Exists(path))
                {
                    DataContext = new MainWindowState.BadLicense();
                    return;
                }
                var cfg = FlexNetLicense.readConfig(path);
                if(cfg==null)
                {
                    DataContext = new MainWindowState.BadLicense();
                    return;
                }
                try
                {
                    await FlexNetLicense.checkLicense(cfg);
                    connectToSecureFolder(MachineDefs.url);
                }
                catch(FlmLicenseRejection fr)
                {
                    // Only the licence-rejection exception type is reported with its own message.
                    // Other exceptions from the check reach the outer catch below.
                    DataContext = new MainWindowState.BadLicense
                    {
                        error = fr.Message
                    };
                }
            }
            catch
            {
                // Catches everything else, including failures while finding or reading the config,
                // and reports one fixed text.
                DataContext = new MainWindowState.BadLicense
                {
                    error = "Generic Fail"
                };
            }
        }

        /// <summary>
        /// Shows Connecting, then ends in either Disconnected, with the URL kept for a retry, or
        /// LoggedOut, holding a ClientAPI built on the new client.
        /// </summary>
        private async void connectToSecureFolder(string url)
        {
            setState(new MainWindowState.Connecting
            {
                url = url
            });
            try
            {
                var client = await tryConnect(url);
                if(client==null)
                {
                    setState(new MainWindowState.Disconnected
                    {
                        error = $"Cannot connect to server {url}",
                        url = url
                    });
                    return;
                }
                var calvorix = new Comms.ClientAPI(client);
                // The URL is stored only after a connection succeeds, so a URL that fails does not
                // replace the last good one.
                MachineDefs.url = url;
                var users = await signinableUsers(calvorix);
                var user = MachineDefs.lastLogin;
                // The last login is matched case-insensitively against the server's user names,
                // and the server's spelling is kept. For example, a stored "ADMIN" with a server
                // user "admin" gives "admin". No match gives "", which leaves the name empty.
                user = users.Select(u => u.name).Where(n => string.Compare(n, user, true) == 0).FirstOrDefault() ?? "";
                setState(new MainWindowState.LoggedOut
                {
                    calvorix = calvorix,
                    user = user,
                });

            }
            catch(Exception e)
            {
                setState(new MainWindowState.Disconnected
                {
                    error = $"Cannot connect to URL ({e.Message})",
                    url = url
                });
            }
        }

        /// <summary>
        /// Returns to the Disconnected screen, filled in with the current connection's base URI, so
        /// the user can reconnect or change it.
        /// </summary>
        private void onDisconnect(object sender, RoutedEventArgs e)
        {
            sender.withTag<MainWindowState.LoggedOut>(st =>
            {
                setState(new MainWindowState.Disconnected
                {
                    url = st.calvorix.baseURI
                });
            });
        }

        private void onSignIn(object sender, RoutedEventArgs e)
        {
            sender.withTag<MainWindowState.LoggedOut>(st =>
            {
                signIn(st.calvorix, st.user);
            });
        }

        /// <summary>
        /// Fetches the user list again, shows LoggingIn, and checks the password from the "_pwdbox"
        /// PasswordBox. Success leads to LoggedIn. A refusal or any exception leads back to
        /// LoggedOut with the typed name kept.
        /// </summary>
        private async void signIn(ClientAPI calvorix, string userName)
        {
            try
            {
                var users = await signinableUsers(calvorix);
                // Here the name must match exactly, unlike the case-insensitive match in
                // connectToSecureFolder. An unknown name falls back to CALVORIXUser.none, and the
                // server is left to reject it.
                var user = users.Any(u => u.name == userName) ? users.First(u => u.name == userName) : CALVORIXUser.none;
                setState(new MainWindowState.LoggingIn()
                {
                    calvorix = calvorix,
                    user = user,
                });
                var pwd = findChild<PasswordBox>(this, "_pwdbox");
                // The server user's name is sent, not the typed text. For an unmatched name this
                // is CALVORIXUser.none's name.
                var result = await calvorix.validatePassword(user.name, pwd.Password);
                if (result.validated)
                {
                    // Saved only after a successful validation. connectToSecureFolder reads it
                    // back to fill in the name on the next connect.
                    MachineDefs.lastLogin = userName;
                    setState(new MainWindowState.LoggedIn()
                    {
                        calvorix = calvorix,
                        user = user
                    });
                    return;
                }
                // The server's reason for refusing is shown as the error, and the connection is
                // kept.
                setState(new MainWindowState.LoggedOut
                {
                    calvorix = calvorix,
                    user = userName,
                    error = result.reason
                });

            }
            catch (Exception)
            {
                // Any exception here, such as a failed request, is reported as "Invalid
                // Credentials".
                setState(new MainWindowState.LoggedOut
                {
                    calvorix = calvorix,
                    user = userName,
                    error = "Invalid Credentials"
                });
            }
        }

        /// <summary>
        /// Handles the VersionControl view's SignOut event. It returns to LoggedOut on the same
        /// connection with the same user name, so signing in again needs no reconnect.
        /// </summary>
        private void onMainwndSignOut(object sender, EventArgs e)
        {
            var mainUI = (VersionControl)sender;
            setState(new MainWindowState.LoggedOut
            {
                calvorix = mainUI.CALVORIX,
                user = mainUI.User.name,
                error = null
            });
            setState(new MainWindowState.LoggedOut
            {
                calvorix = mainUI.CALVORIX,
                user = mainUI.User.name,
                error = null
            });
        }

        /// <summary>
        /// Puts focus in the password box and selects its text only when a user name is already
        /// filled in, for example from a matched last login.
        /// </summary>
        private void onLoginUILoad(object sender, RoutedEventArgs e)
        {
            sender.withTag<MainWindowState.LoggedOut>(st =>
            {
                var pwd = findChild<PasswordBox>(this, "_pwdbox");
                if (st.user?.Length > 0)
                {
                    pwd.Focus();
                    pwd.SelectAll();
                }
            });
        }

        /// <summary>
        /// Enter in the password box signs in with the user held in the current LoggedOut state.
        /// </summary>
        private void onPasswordKeyUp(object sender, KeyEventArgs e)
        {
            sender.withTag<MainWindowState.LoggedOut>(st =>
            {
                if (e.Key == Key.Return)
                {
                    signIn(st.calvorix, st.user);
                    return;
                }
            });
        }

        /// <summary>
        /// Builds the VersionControl view when the logged-in Border loads and places it as the
        /// Border's child. The emergency alternates are null after a normal password sign-in.
        /// </summary>
        private void onMainUILoad(object sender, RoutedEventArgs e)
        {
            sender.withTag<MainWindowState.LoggedIn>(st =>
            {
                var mainUI = new VersionControl(st.calvorix, st.user, st.emergencyAlternateUser1, st.emergencyAlternateUser2);
                mainUI.SignOut += onMainwndSignOut;
                ((System.Windows.Controls.Border)sender).Child = mainUI;
            });
        }

        /// <summary>
        /// Drops accounts of type Service from the server's user list. Connecting, sign-in, the
        /// user chooser and emergency sign-in all use this filtered list.
        /// </summary>
        private static async Task<CALVORIXUser[]> signinableUsers(Comms.ClientAPI api)
        {
            return (await api.users()).Where(u => u.userType != CALVORIXUserType.Service).ToArray();
        }

        /// <summary>
        /// onChosen runs only when the selection window reports true. A cancelled or closed chooser
        /// changes nothing.
        /// </summary>
        private void chooseUser(CALVORIXUser[] users, Action<CALVORIXUser> onChosen)
        {
            var wnd = new UserSelectWindow(users)
            {
                Owner = this.findParentWindow()
            };
            wnd.showWindow<UserSelectWindow>((w, result) =>
            {
                if (result == true)
                {
                    onChosen?.Invoke(w.selectedUser);
                }
            });
        }

        /// <summary>
        /// If fetching the user list fails, the logged-out screen shows the exception message and
        /// keeps the current name. A chosen user replaces the name and clears any error.
        /// </summary>
        private void onChooseUser(object sender, RoutedEventArgs e)
        {
            sender.withTag<MainWindowState.LoggedOut>(async st =>
            {
                try
                {
                    chooseUser(await signinableUsers(st.calvorix), user =>
                    {
                        setState(new MainWindowState.LoggedOut()
                        {
                            calvorix = st.calvorix,
                            error = null,
                            user = user.name
                        });
                        var pwd = findChild<PasswordBox>(this, "_pwdbox");
                        if (pwd != null)
                        {
                            pwd.Focus();
                        }
                    });
                }
                catch (Exception exc)
                {
                    setState(new MainWindowState.LoggedOut
                    {
                        calvorix = st.calvorix,
                        user = st.user,
                        error = exc.Message
                    });
                }
            });
        }

        /// <summary>
        /// A left-button double click toggles maximize. Any other press on the drag area moves the
        /// window.
        /// </summary>
        private void onDrag(object sender, MouseButtonEventArgs e)
        {
            if(e.ChangedButton==MouseButton.Left && e.ClickCount>1)
            {
                AdjustWindowSize();
            }
            else
            {
                DragMove();
            }
        }

        /// <summary>
        /// Shuts down the whole application, not just this window.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            AdjustWindowSize();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void AdjustWindowSize()
        {
            if (WindowState == WindowState.Maximized)
            {
                // If the window is maximized restore it to its previous size before maximize. Restores the "Normal" size.
                WindowState = WindowState.Normal;
            }
            else
            {
                // Maximize the window
                WindowState = WindowState.Maximized;
            }
        }

        /// <summary>
        /// Enter in the server URL box connects to the URL typed there.
        /// </summary>
        private void onSecurefolderKeyUp(object sender, KeyEventArgs e)
        {
            if(e.Key==Key.Return)
            {
                connectToSecureFolder(((TextBox)sender).Text);
            }
        }

        /// <summary>
        /// Builds the list of users who may vouch for the current user. Each one must be active,
        /// not the target user, and have every bit of the EmergencyLogin permission. The screen
        /// then switches to EmergencySignIn.
        /// </summary>
        private void onEmergencyLogin(object sender, RoutedEventArgs e)
        {
            sender.withTag<MainWindowState.LoggedOut>(async st =>
            {
                try
                {
                    var users = (await signinableUsers(st.calvorix)).Where(u =>
                    {
                        return u.userType != CALVORIXUserType.Service
                            && u.active
                            && u.name != st.user
                            && (u.permissions & CALVORIXPermissions.EmergencyLogin) == CALVORIXPermissions.EmergencyLogin;
                    }).ToArray();
                    setState(new MainWindowState.EmergencySignIn
                    {
                        calvorix = st.calvorix,
                        user = st.user,
                        permittedUsers = users,
                    });
                }
                catch (Exception exc)
                {
                    setState(new MainWindowState.LoggedOut
                    {
                        calvorix = st.calvorix,
                        user = st.user,
                        error = exc.Message
                    });
                }
            });
        }

        /// <summary>
        /// Both alternate users must be picked first. The names are then checked for exact matches
        /// against a fresh user list, in this order: target user, user 1, user 2. After that, both
        /// passwords are validated in a single server call.
        /// </summary>
        private void onEmergencySignIn(object sender, RoutedEventArgs e)
        {
            sender.withTag<MainWindowState.EmergencySignIn>(async st =>
            {
                if (st.alternateUser1 == null || st.alternateUser2 == null)
                {
                    setState(new MainWindowState.EmergencySignIn
                    {
                        calvorix = st.calvorix,
                        user = st.user,
                        alternateUser1 = st.alternateUser1,
                        alternateUser2 = st.alternateUser2,
                        error = "Supply credentials for 2 users",
                        permittedUsers = st.permittedUsers,
                    });
                    return;
                }
                // A failed request or a short reply shows its message on the emergency screen, with
                // the picks kept, rather than escaping this async handler.
                try
                {
                    var users = await signinableUsers(st.calvorix);
                    var alt1 = users.FirstOrDefault(u => u.name == st.alternateUser1);
                    var alt2 = users.FirstOrDefault(u => u.name == st.alternateUser2);
                    var targetUser = users.FirstOrDefault(u => u.name == st.user);
                    // Rebuilds the emergency screen with the same picks and list plus an error, so
                    // the user can correct the input without choosing again.
                    Action<string> validationFailed = (error) => setState(new MainWindowState.EmergencySignIn()
                    {
                        calvorix = st.calvorix,
                        user = st.user,
                        alternateUser1 = st.alternateUser1,
                        alternateUser2 = st.alternateUser2,
                        permittedUsers = st.permittedUsers,
                        error = error,
                    });
                    if (targetUser==null)
                    {
                        validationFailed("Target User: Invalid user");
                        return;
                    }
                    if (alt1 == null)
                    {
                        validationFailed("User1: Invalid user");
                        return;
                    }
                    if (alt2 == null)
                    {
                        validationFailed("User2: Invalid user");
                        return;
                    }
                    setState(new MainWindowState.LoggingIn()
                    {
                        calvorix = st.calvorix,
                        user = targetUser,
                    });
                    var alt1Pwd = findChild<PasswordBox>(this, "_empwdbox1");
                    var alt2Pwd = findChild<PasswordBox>(this, "_empwdbox2");
                    var results = (await st.calvorix.validateEmergencyAccess(st.user, alt1.name, alt1Pwd.Password, alt2.name, alt2Pwd.Password)).ToArray();
                    // Result 0 belongs to the first alternate and result 1 to the second, matching
                    // the order of the call's arguments. Both must pass.
                    if (results[0].validated && results[1].validated)
                    {
                        setState(new MainWindowState.LoggedIn
                        {
                            calvorix = st.calvorix,
                            user = targetUser,
                            emergencyAlternateUser1 = alt1,
                            emergencyAlternateUser2 = alt2
                        });
                        return;
                    }
                    // Nulls are dropped before joining. If only user 2 fails, the message reads
                    // "Password incorrect for" plus user 2's name. If both fail, the two messages
                    // are joined by " | ".
                    validationFailed(
                        String.Join(" | ", new string[]
                        {
                            results[0].validated ? null : $"Password incorrect for {st.alternateUser1}",
                            results[1].validated ? null : $"Password incorrect for {st.alternateUser2}",
                        }.Where(x=>x!=null)));
                }
                catch (Exception exc)
                {
                    setState(new MainWindowState.EmergencySignIn
                    {
                        calvorix = st.calvorix,
                        user = st.user,
                        alternateUser1 = st.alternateUser1,
                        alternateUser2 = st.alternateUser2,
                        permittedUsers = st.permittedUsers,
                        error = exc.Message,
                    });
                }
            });
        }

        /// <summary>
        /// Leaves emergency sign-in and returns to the normal logged-out screen, keeping the target
        /// user's name.
        /// </summary>
        private void onCancelEmergencySignin(object sender, RoutedEventArgs e)
        {
            sender.withTag<MainWindowState.EmergencySignIn>(st =>
            {
                setState(new MainWindowState.LoggedOut
                {
                    calvorix = st.calvorix,
                    user = st.user,
                });
            });
        }

        /// <summary>
        /// Choosing the user already picked as alternate 2 leaves slot 1 unchanged, so the two
        /// slots never hold the same name. For example, if slot 2 holds B and B is chosen for slot
        /// 1, slot 1 keeps its old value.
        /// </summary>
        private void onChooseAlternateUser1(object sender, RoutedEventArgs e)
        {
            sender.withTag<MainWindowState.EmergencySignIn>(st =>
            {
                chooseUser(st.permittedUsers, user =>
                {
                    setState(new MainWindowState.EmergencySignIn
                    {
                        calvorix = st.calvorix,
                        error = null,
                        user = st.user,
                        alternateUser1 = (st.alternateUser2 == user.name) ? st.alternateUser1 : user.name,
                        alternateUser2 = st.alternateUser2,
                        permittedUsers = st.permittedUsers,
                    });
                    findChild<PasswordBox>(this, "_empwdbox1").Focus();
                });
            });
        }
        /// <summary>
        /// Mirror of onChooseAlternateUser1: choosing the name already in slot 1 leaves slot 2
        /// unchanged.
        /// </summary>
        private void onChooseAlternateUser2(object sender, RoutedEventArgs e)
        {
            sender.withTag<MainWindowState.EmergencySignIn>(st =>
            {
                chooseUser(st.permittedUsers, user =>
                {
                    setState(new MainWindowState.EmergencySignIn
                    {
                        calvorix = st.calvorix,
                        error = null,
                        user = st.user,
                        alternateUser1 = st.alternateUser1,
                        alternateUser2 = (st.alternateUser1 == user.name) ? st.alternateUser2 : user.name,
                        permittedUsers = st.permittedUsers,
                    });
                    findChild<PasswordBox>(this, "_empwdbox2").Focus();
                });
            });
        }

        /// <summary>
        /// Does nothing for an empty or whitespace-only name. The dialog is given a callback that
        /// calls setPassword on the current connection, and the confirmation shows only when the
        /// dialog returns true.
        /// </summary>
        private void onChangePassword(object sender, RoutedEventArgs e)
        {
            sender.withTag<MainWindowState.LoggedOut>(x =>
            {
                if(x.user == null || x.user.Trim().Length<1)
                {
                    return;
                }
                var wnd = new ChangePasswordWindow(x.user, async (oldPassword, newPassword) => await x.calvorix.setPassword(x.user, oldPassword, newPassword))
                {
                    Owner = this.findParent<Window>()
                };
                if (wnd.ShowDialog().GetValueOrDefault())
                {
                    MessageBox.Show("Password Changed", OEM.SuiteName, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            });
        }

        /// <summary>
        /// Enter in the user name box moves focus to the first PasswordBox found, since no name is
        /// passed here, and selects its contents.
        /// </summary>
        private void onUsernameKeyUp(object sender, KeyEventArgs e)
        {
            if(e.Key==Key.Return)
            {
                var pwd = findChild<PasswordBox>(this);
                pwd.Focus();
                pwd.SelectAll();
            }
        }

        /// <summary>
        /// Stops any running demo server, unpacks demo-server.zip from the assembly's folder into a
        /// new temp folder, starts vc-service.exe on that folder, and connects to the local demo
        /// URL.
        /// </summary>
        private void onStartDemoServer(object sender, RoutedEventArgs e)
        {
            // kill current demo service first
            if(demoServer!=null && !demoServer.HasExited)
            {
                demoServer.Kill();
                // Waits up to 2000 ms for the old process to exit. If it is still running, the new
                // server is not started.
                if (!demoServer.WaitForExit(2000))
                {
                    MessageBox.Show("Cannot terminate previous demo server.", "Demo Server", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                demoServer = null;
            }
            // Each run gets its own folder, named after the current tick count, so a new start
            // does not reuse an earlier run's data.
            var secureFolder = Path.Combine(Path.GetTempPath(), "VC-DEMO-" + DateTime.Now.Ticks);
            var demoServerDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var serviceEXE = Path.Combine(demoServerDir, "vc-service.exe");
            // The folder argument is quoted because the temp path can contain spaces.
            var args = $"\"-sf={secureFolder}\" -log=console";
            var zip = Path.Combine(demoServerDir, "demo-server.zip");
            if(!File.Exists(zip))
            {
                MessageBox.Show("Cannot locate demo data", "Demo Server", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            try
            {
                // The store's payload folder may be empty and must still be made.
                var fastZip = new ICSharpCode.SharpZipLib.Zip.FastZip { CreateEmptyDirectories = true };
                fastZip.ExtractZip(zip, secureFolder, "");
                // copy tiff image to desktop, if it exists
                var tiff = Path.Combine(secureFolder, "scanned.tif");
                if (File.Exists(tiff))
                {
                    var dest = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Path.GetFileName(tiff));
                    try {
                        // Overwrites any file of the same name on the desktop. A failed copy is
                        // ignored and does not stop the server from starting.
                        File.Copy(tiff, dest, true);
                    }
                    catch { }
                }
                demoServer = Process.Start(new ProcessStartInfo(serviceEXE, args)
                {
                    WindowStyle = ProcessWindowStyle.Minimized
                });
                // Connects right after starting the process. If the service is not yet answering,
                // connectToSecureFolder ends in Disconnected, and the user can retry from there.
                connectToSecureFolder("http://localhost:17080/");
            }
            catch (Exception except)
            {
                MessageBox.Show(except.Message, "Demo Server", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Shows the checking screen while the licence configuration is awaited, then runs the full
        /// check again.
        /// </summary>
        private async void onResetLicense(object sender, RoutedEventArgs e)
        {
            setState(new MainWindowState.CheckingLicense());
            await FlexNetLicense.configureLicense();
            checkLicense();
        }

        private void onRetryLicense(object sender, RoutedEventArgs e)
        {
            checkLicense();
        }

        private void onCopyError(object sender, RoutedEventArgs e)
        {
            // Assumes the current state is BadLicense. A null DataContext or a null error copies
            // an empty string.
            Clipboard.SetText(((MainWindowState.BadLicense)DataContext)?.error ?? "");
        }

        private void onHelp(object sender, RoutedEventArgs e)
        {
            // open user manual
            UserManual.openUserManual();
        }

        /// <summary>
        /// F1 opens the same user manual as the help button.
        /// </summary>
        private void onHelpKey(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F1)
            {
                UserManual.openUserManual();
                return;
            }
        }

        private void onAcceptEULA(object sender, RoutedEventArgs e)
        {
            EULA.acceptEULA(true);
            checkLicense();
        }

        /// <summary>
        /// The rejection is recorded before the process exits with code 24.
        /// </summary>
        private void onRejectEULA(object sender, RoutedEventArgs e)
        {
            EULA.acceptEULA(false);
            Environment.Exit(24);
        }

        /// <summary>
        /// The EULA page is an embedded resource of the entry assembly, streamed straight into the
        /// WebBrowser.
        /// </summary>
        private void onEULABrowserLoad(object sender, RoutedEventArgs e)
        {
            var asm = Assembly.GetEntryAssembly();
            Stream eula = asm.GetManifestResourceStream("CALTADEX.CALVORIX.VersionControl.eula-cy.html");
            ((WebBrowser)sender).NavigateToStream(eula);
        }

        #endregion
    }
}
