/*
 * Drives the installer window by exposing the install, uninstall, finish, close and copy-error
 * commands, plus status text, colour and progress for binding. Install and uninstall first ask the
 * injected confirmUserData callback whether to keep the Data folder, then set IsInstalling and run
 * the Instal or Unistal routine. Each ends either in success or in an error report built by
 * InstallerDiagnostics. Every operation bumps _operationVersion, so a slower
 * CheckInstalledVersionAsync result is discarded. The installed state is inferred from whether the
 * plugin updater file exists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using SeltaFen.Helpers;
using SeltaFen.Service;

namespace SeltaFen.ViewModels
{
    public class InstallerViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Selects the status brush in SetStatus; Neutral is also what the default branch uses.
        /// </summary>
        private enum StatusKind
        {
            Neutral,
            Progress,
            Success,
            Error
        }

        private bool _isInstalling;
        private bool _isInstallCompleted;
        private bool _isAlreadyInstalled;
        private bool _isProgressIndeterminate = true;
        private int _downloadProgress;
        private string _statusMessage;
        private string _errorDetails;
        private SolidColorBrush _statusColor;
        /// <summary>
        /// Incremented at the start of each install or uninstall. CheckInstalledVersionAsync
        /// compares its saved copy after awaiting to detect that another operation started in the
        /// meantime.
        /// </summary>
        private int _operationVersion;
        /// <summary>
        /// Receives true for an uninstall and false for an install, and returns true to keep Data,
        /// false to wipe it or null to cancel. A null callback yields null, so it cancels every
        /// uninstall and any install where Data exists.
        /// </summary>
        private readonly Func<bool, bool?> _confirmUserData;
        private readonly Action<string> _copyText;

        public event EventHandler RequestClose;
        public event PropertyChangedEventHandler PropertyChanged;

        public InstallerViewModel(bool autoUninstall = false)
            : this(autoUninstall, null, null)
        {
        }

        internal InstallerViewModel(bool autoUninstall, Func<bool, bool?> confirmUserData)
            : this(autoUninstall, confirmUserData, null)
        {
        }

        internal InstallerViewModel(bool autoUninstall, Func<bool, bool?> confirmUserData, Action<string> copyText)
        {
            _confirmUserData = confirmUserData;
            // The default places the text on the clipboard and keeps it available after the
            // application exits, because the second argument is true.
            _copyText = copyText ?? (text => Clipboard.SetDataObject(text, true));
            // Captured once at construction, in domain\name form.
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                InstallationUser = identity.Name;
            }

            // CanExecute reads IsInstalling, whose setter calls InvalidateRequerySuggested so the
            // buttons re-enable when an operation ends.
            InstallCommand = new RelayCommand(
                async _ => await ExecuteInstallAsync(),
                _ => !IsInstalling
            );

            UninstallCommand = new RelayCommand(
                async _ => await ExecuteUninstallAsync(),
                _ => !IsInstalling
            );

            FinishCommand = new RelayCommand(_ =>
            {
                RequestClose?.Invoke(this, EventArgs.Empty);
            });

            CloseCommand = new RelayCommand(_ =>
            {
                RequestClose?.Invoke(this, EventArgs.Empty);
            });

            CopyErrorCommand = new RelayCommand(
                _ => CopyErrorDetails(),
                _ => HasErrorDetails
            );

            // Assigned through the field because nothing is bound yet. This is a plain
            // file-existence test, so a leftover updater file counts as installed.
            _isAlreadyInstalled = File.Exists(CompanyParams.userPluginUpdateFullPath);

            if (_isAlreadyInstalled)
                SetStatus("DorraVan установлен", StatusKind.Neutral);
            else
                SetStatus("Готов к установке", StatusKind.Neutral);

            if (autoUninstall)
            {
                // BeginInvoke defers the uninstall until the dispatcher processes queued work,
                // which is after the constructor returns and the view has been able to bind.
                Application.Current.Dispatcher.BeginInvoke(new Action(async () =>
                {
                    await ExecuteUninstallAsync();
                }));
            }
        }

        #region Команды

        public ICommand InstallCommand { get; }
        public ICommand UninstallCommand { get; }
        public ICommand FinishCommand { get; }

        public ICommand CloseCommand { get; }
        public ICommand CopyErrorCommand { get; }

        public string InstallationUser { get; }

        public string InstallationFolder => CompanyParams.userLocalRootFolder;

        public bool IsInstallCompleted
        {
            get => _isInstallCompleted;
            private set
            {
                // ShowActionButtons is raised as well, because it is computed from this value.
                if (SetField(ref _isInstallCompleted, value))
                    OnPropertyChanged(nameof(ShowActionButtons));
            }
        }

        public bool IsAlreadyInstalled
        {
            get => _isAlreadyInstalled;
            private set
            {
                if (SetField(ref _isAlreadyInstalled, value))
                    OnPropertyChanged(nameof(InstallButtonText));
            }
        }

        /// <summary>
        /// Кнопки установки и обновления нужны пользователю только до успешного завершения.
        /// После него остаётся единственное действие — закрыть окно.
        /// </summary>
        public bool ShowActionButtons => !IsInstallCompleted;

        public string InstallButtonText =>
            IsAlreadyInstalled
                ? "Переустановить"
                : "Установить";

        #endregion

        #region Состояние UI

        public bool IsInstalling
        {
            get => _isInstalling;
            set
            {
                // Forces WPF to re-query CanExecute on the commands.
                if (SetField(ref _isInstalling, value))
                    CommandManager.InvalidateRequerySuggested();
            }
        }
        public bool IsProgressIndeterminate
        {
            get => _isProgressIndeterminate;
            set => SetField(ref _isProgressIndeterminate, value);
        }

        public int DownloadProgress
        {
            get => _downloadProgress;
            set => SetField(ref _downloadProgress, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetField(ref _statusMessage, value);
        }

        public string ErrorDetails
        {
            get => _errorDetails;
            private set
            {
                if (SetField(ref _errorDetails, value))
                {
                    OnPropertyChanged(nameof(HasErrorDetails));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        /// <summary>
        /// Whitespace-only details count as none, which also disables CopyErrorCommand.
        /// </summary>
        public bool HasErrorDetails => !string.IsNullOrWhiteSpace(ErrorDetails);

        public SolidColorBrush StatusColor
        {
            get => _statusColor;
            set => SetField(ref _statusColor, value);
        }

        #endregion

        #region Проверка версии

        public async Task CheckInstalledVersionAsync()
        {
            // Skips the network check when nothing is installed, or when an operation is running
            // or has finished.
            if (!IsAlreadyInstalled || IsInstalling || IsInstallCompleted) return;
            int operationVersion = _operationVersion;

            SetStatus("Проверка установленной версии...", StatusKind.Neutral);

            bool? isLatest = await Instal.IsLatestVersionInstalledAsync();
            // Drops the result if an install or uninstall began during the await, so a stale
            // status cannot overwrite that operation's progress or outcome.
            if (operationVersion != _operationVersion || IsInstalling || IsInstallCompleted) return;

            // The result is tri-state: true means current, false means outdated and null means the
            // check could not decide.
            if (isLatest == true)
            {
                SetStatus(
                    "У вас установлена последняя версия плагина",
                    StatusKind.Success);
            }
            else if (isLatest == false)
            {
                SetStatus(
                    "Установку нужно обновить или восстановить",
                    StatusKind.Neutral);
            }
            else
            {
                SetStatus(
                    "DorraVan установлен. Не удалось проверить обновления",
                    StatusKind.Neutral);
            }
        }

        #endregion

        #region Операции

        private async Task ExecuteInstallAsync()
        {
            _operationVersion++;
            ErrorDetails = null;
            // Defaults to keeping data; the prompt appears only when Data already exists, since
            // otherwise there is nothing to keep.
            bool preserveUserData = true;
            if (Directory.Exists(CompanyParams.userDataFolder))
            {
                // Passing false tells the callback that this is an install.
                bool? answer = _confirmUserData?.Invoke(false);
                if (!answer.HasValue)
                {
                    SetStatus("Установка отменена", StatusKind.Neutral);
                    return;
                }

                preserveUserData = answer.Value;
            }

            IsInstalling = true;
            IsProgressIndeterminate = true;
            DownloadProgress = 0;
            SetStatus("Установка...", StatusKind.Progress);

            try
            {
                await Instal.InstalAndRegistrationProgram(
                    (cur, tot, msg) =>
                    {
                        // Updates are marshalled to the UI thread with a synchronous Invoke; the
                        // null-conditional skips them when no application exists.
                        Application.Current?.Dispatcher.Invoke(() =>
                        {
                            SetStatus(msg, StatusKind.Progress);
                            if (tot > 0)
                            {
                                IsProgressIndeterminate = false;
                                // Dividing as double before scaling keeps the fraction; for
                                // example, 3 of 8 steps gives 37.5, which truncates to 37.
                                DownloadProgress =
                                    (int)((double)cur / tot * 100);
                            }
                            else
                            {
                                // A non-positive total switches the bar to indeterminate instead
                                // of dividing by zero.
                                IsProgressIndeterminate = true;
                                DownloadProgress = 0;
                            }
                        });
                    },
                    preserveUserData);

                SetStatus(
                    "У вас установлена последняя версия плагина.\n" +
                    "Установка завершена. Revit готов к запуску.",
                    StatusKind.Success);

                // Completion hides the action buttons, and setting IsAlreadyInstalled switches the
                // button text to reinstall.
                IsInstallCompleted = true;
                IsAlreadyInstalled = true;
            }
            catch (Exception ex)
            {
                SetError("Установка DorraVan", ex);
            }
            finally
            {
                IsInstalling = false;
                IsProgressIndeterminate = true;
                DownloadProgress = 0;
            }
        }

        private async Task ExecuteUninstallAsync()
        {
            _operationVersion++;
            ErrorDetails = null;
            // Passing true marks this as an uninstall; unlike an install, the callback is asked
            // even when Data does not exist.
            bool? preserveUserData = _confirmUserData?.Invoke(true);
            if (!preserveUserData.HasValue)
            {
                SetStatus("Удаление отменено", StatusKind.Neutral);
                return;
            }

            // Sampled before removal, so the success text mentions kept files only when there were
            // any.
            bool hadUserData = Directory.Exists(CompanyParams.userDataFolder);

            IsInstalling = true;
            SetStatus("Удаление...", StatusKind.Progress);

            try
            {
                // Runs the synchronous removal on a pool thread so the UI stays responsive; its
                // exceptions are rethrown at the await and land in the catch.
                await Task.Run(() =>
                {
                    Unistal.UnistalAndUnregistrationProgram(preserveUserData.Value);
                });

                SetStatus(
                    hadUserData && preserveUserData.Value
                        ? "Плагин удалён. Пользовательские файлы сохранены в папке Data."
                        : "Плагин удалён",
                    StatusKind.Success);

                IsAlreadyInstalled = false;
                // Completion is marked for an uninstall too, leaving the finish action as the only
                // one.
                IsInstallCompleted = true;
            }
            catch (Exception ex)
            {
                SetError("Удаление DorraVan", ex);
            }
            finally
            {
                IsInstalling = false;
            }
        }

        private void SetError(string operation, Exception exception)
        {
            // The full report goes to ErrorDetails for copying, while the status line gets the
            // shorter user message.
            ErrorDetails = InstallerDiagnostics.CreateReport(operation, exception);
            SetStatus(InstallerDiagnostics.BuildUserMessage(exception), StatusKind.Error);
        }

        private void CopyErrorDetails()
        {
            if (!HasErrorDetails) return;
            try
            {
                _copyText(ErrorDetails);
            }
            catch (Exception ex)
            {
                // The reason goes to the status line and ErrorDetails is kept, so copying can be
                // retried.
                SetStatus("Не удалось скопировать сведения об ошибке. Причина: " + ex.Message, StatusKind.Error);
            }
        }

        #endregion

        #region Вспомогательные

        private void SetStatus(string message, StatusKind kind)
        {
            StatusMessage = message;
            switch (kind)
            {
                case StatusKind.Success:
                    StatusColor = new SolidColorBrush(Color.FromRgb(58, 125, 68));
                    break;
                case StatusKind.Progress:
                    StatusColor = new SolidColorBrush(Color.FromRgb(200, 148, 58));
                    break;
                case StatusKind.Error:
                    StatusColor = new SolidColorBrush(Color.FromRgb(192, 57, 43));
                    break;
                default:
                    StatusColor = new SolidColorBrush(Color.FromRgb(74, 85, 104));
                    break;
            }
        }

        protected bool SetField<T>(
            ref T field, T value, [CallerMemberName] string name = null)
        {
            // Returns false and raises nothing when the value is unchanged; callers use this
            // result to raise dependent properties only on a real change.
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(
                field, value)) return false;
            field = value;
            // The name defaults to the calling property through CallerMemberName.
            OnPropertyChanged(name);
            return true;
        }

        private void OnPropertyChanged(string name)
            => PropertyChanged?.Invoke(this,
                new PropertyChangedEventArgs(name));

        #endregion
    }
}
