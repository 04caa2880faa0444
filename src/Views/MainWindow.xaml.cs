/*
 * Hosts the installer view model and supplies its confirmation prompt. The constructor wires
 * RequestClose to closing the window. Unless the window was started for automatic uninstall, it
 * checks the installed version once the window has loaded. ConfirmUserData turns message-box
 * choices into the true, false or null answer the view model expects.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using SeltaFen.Service;
using SeltaFen.ViewModels;

namespace SeltaFen.Views
{
    public partial class MainWindow : Window
    {
        public MainWindow(bool autoUninstall = false)
        {
            InitializeComponent();

            var vm = new InstallerViewModel(autoUninstall, ConfirmUserData);

            vm.RequestClose += (s, e) =>
            {
                Close();
            };

            DataContext = vm;

            if (!autoUninstall)
            {
                Loaded += async (s, e) => await vm.CheckInstalledVersionAsync();
            }
        }

        private bool? ConfirmUserData(bool uninstall)
        {
            // Without a Data folder, an install needs no prompt, while an uninstall still asks for
            // plain confirmation with Cancel as the default button.
            if (!Directory.Exists(CompanyParams.userDataFolder))
            {
                if (!uninstall)
                {
                    return true;
                }

                var confirm = MessageBox.Show(
                    this,
                    "Удалить DorraVan для этой учётной записи?",
                    "Удаление DorraVan",
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Question,
                    MessageBoxResult.Cancel);
                // OK maps to true, which for an uninstall means keep data and does nothing here
                // because no Data folder exists; any other result cancels.
                return confirm == MessageBoxResult.OK ? true : (bool?)null;
            }

            string operation = uninstall ? "удалении" : "установке";
            string message =
                "Сохранить пользовательские файлы из папки Data при " + operation + " DorraVan?\n\n" +
                "Да — сохранить настройки и файлы для следующей установки.\n" +
                "Нет — удалить все пользовательские файлы из Data.\n" +
                "Отмена — ничего не менять.\n\n" + CompanyParams.userDataFolder;
            // Yes is the default so pressing Enter keeps data, and closing the box or choosing
            // Cancel returns null.
            switch (MessageBox.Show(this, message, "Пользовательские файлы DorraVan",
                MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Yes))
            {
                case MessageBoxResult.No: return false;
                case MessageBoxResult.Yes: return true;
                default: return null;
            }
        }

        private void Header_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is called only while the left button is pressed, because it requires that
            // button to be down.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }
    }
}
