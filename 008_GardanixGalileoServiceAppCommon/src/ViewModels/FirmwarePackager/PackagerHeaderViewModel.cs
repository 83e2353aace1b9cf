/*
 * Header bar model for the packager screen. It forwards the download, open and new-package
 * commands to the PackagerViewModel it was built with, and exposes that model's CanDownload as its
 * own.
 */
namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.FirmwarePackager
{
    public class PackagerHeaderViewModel : Caliburn.Micro.PropertyChangedBase
    {
        private PackagerViewModel packagerViewModel;

        public PackagerHeaderViewModel(PackagerViewModel packagerViewModel)
        {
            this.packagerViewModel = packagerViewModel;
            // Relays only CanDownload changes, so the header's Download guard stays in step with
            // the packager's.
            packagerViewModel.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "CanDownload")
                {
                    this.NotifyOfPropertyChange(() => CanDownload);
                }
            };
        }

        public void Download()
        {
            if (CanDownload)
            {
                packagerViewModel.Download();
            }
        }

        public bool CanDownload
        {
            get
            {
                return packagerViewModel.CanDownload;
            }
        }

        public void OpenPackage()
        {
            packagerViewModel.OpenFile();
        }

        public void NewPackage()
        {
            packagerViewModel.NewPackage();
        }

    }
}
