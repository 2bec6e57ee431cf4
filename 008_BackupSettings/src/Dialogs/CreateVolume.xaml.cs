/*
 * A dialog for choosing the size and label of a new volume. The sizes shown are taken from a
 * partition size counted in 512-byte sectors and a minimum counted in bytes. The constructor sets
 * which controls appear: a slider, a read-only maintenance view, or a message with a single
 * button. OnInitialized places the window and fills the size labels, and moving the slider updates
 * the size text. After the dialog closes, callers read the chosen size in sectors through
 * GetVolumeSize and the label through GetVolumeLabel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BackupUtilities;
using Alphaleonis.Win32.Filesystem;
using BackupSettings.Resources;
using Shared;

namespace BackupSettings.Dialogs
{
	public partial class CreateVolume : Window
	{
        /// <summary>
        /// The shared binding settings instance is set as the DataContext. mPb is only the anchor
        /// used to place the window on screen.
        /// </summary>
        static MainWindowBindingSettings mMwbs = MainWindowBindingSettings.Instance;
        private ProgressBar mPb;
        /// <summary>
        /// mPartitionSize is in sectors, since every display multiplies it by 512. mMinSize is in
        /// bytes, since GetVolumeSize divides it by 512.
        /// </summary>
        private ulong mFreeSpaceSize;
        private ulong mPartitionSize;
        private ulong mMinSize;
		private String mVolumeLabel;        
        private Boolean mMaintenance;

		public CreateVolume(ProgressBar pb, ulong freeSpaceSize, ulong partSize, ulong minSize, String volLabel, bool maint, bool maxVolReached, bool noExpansionAllowed)
		{
            // The fields are assigned before InitializeComponent because OnInitialized, which runs
            // as part of it, reads mPb, mVolumeLabel and the sizes.
            mPb = pb;
            mFreeSpaceSize = freeSpaceSize;
            mPartitionSize = partSize;
            mMinSize = minSize;
            mVolumeLabel = volLabel;
            mMaintenance = maint;

            this.InitializeComponent();
            if (BackupConfig.Instance.ConfigCloningSoftware && SkinSettingsAccess.IsPelbedorUi)
            {
                this.btnOK.Style = this.FindResource("PELBEDORButtonStyle") as Style;
                this.btnCancel.Style = this.FindResource("PELBEDORButtonStyle") as Style;
                tbCreateVolumeTitle.FontSize = 18;
                tbMaintVol.FontSize = 14.5;
                tbVolumeLabel.FontSize = 14;
                tbVolumeSize.FontSize = 14;
                tbCreateVolumeSize.FontSize = 15;
            }
            DataContext = mMwbs;
            tbCreateVolumeSize.Foreground = (Brush)(new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorCreateVolumeSize"]));

            // In maintenance mode the size cannot be changed and the label box is read-only, so
            // only the maintenance text and the buttons remain.
            if (mMaintenance)
            {
                this.slider.Visibility = Visibility.Hidden;
                tbCreateVolumeMin.Visibility = Visibility.Hidden;
                tbCreateVolumeMax.Visibility = Visibility.Hidden;
                tbCreateVolumeMid.Visibility = Visibility.Hidden;
                this.textVolume.IsEnabled = false;
                this.tbMaintVol.Visibility = Visibility.Visible;
                // When mPartitionSize exceeds mFreeSpaceSize, the OK button is hidden. Cancel is
                // centred across all eight columns and relabelled OK, but it still closes with
                // DialogResult false.
                if (mPartitionSize > mFreeSpaceSize)
                {
                    this.btnOK.Visibility = Visibility.Hidden;
                    Grid.SetColumn(this.btnCancel, 0);
                    Grid.SetColumnSpan(this.btnCancel, 8);
                    this.btnCancel.HorizontalAlignment = HorizontalAlignment.Center;
                    this.btnCancel.Content = AppStrings.Button_OK;
                    this.tbMaintVol.Text = AppStrings.CreateVol_MaintNoFreeSpace;
                }
            }

            // This block runs after the maintenance block and overrides it: every input is hidden
            // and only tbMaxVols is shown. If neither of the two later branches applies, tbMaxVols
            // keeps the text it already had, at size 20.
            if (maxVolReached | noExpansionAllowed || mPartitionSize * 512 < minSize)
            {
                this.slider.Visibility = Visibility.Hidden;
                this.tbCreateVolumeSize.Visibility = Visibility.Hidden;
                tbCreateVolumeMin.Visibility = Visibility.Hidden;
                tbCreateVolumeMax.Visibility = Visibility.Hidden;
                tbCreateVolumeMid.Visibility = Visibility.Hidden;
                this.textVolume.Visibility = Visibility.Hidden;
                this.tbVolumeSize.Visibility = Visibility.Hidden;
                this.tbVolumeLabel.Visibility = Visibility.Hidden;
                this.btnOK.Visibility = Visibility.Hidden;
                Grid.SetColumn(this.btnCancel, 0);
                Grid.SetColumnSpan(this.btnCancel, 8);
                this.btnCancel.HorizontalAlignment = HorizontalAlignment.Center;
                this.btnCancel.Content = AppStrings.Button_OK;
                this.tbMaxVols.Visibility = Visibility.Visible;
                this.tbMaxVols.FontSize = 20;
                if (noExpansionAllowed)
                {
                    this.tbMaxVols.FontSize = 16;
                    this.tbMaxVols.Text = AppStrings.CreateVol_NoExpansion;
                }
                else if (mPartitionSize * 512 < minSize)
                {
                    this.tbMaxVols.Text = AppStrings.CreateVol_MaintNoFreeSpace;
                }
            }
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

            this.textVolume.Text = mVolumeLabel;
            this.textVolume.Focus();
            this.textVolume.SelectAll();

            // The screen point is in device pixels. Dividing it by the M11 scale factor converts
            // it to the window's units. At 150% scaling, p.X 600 gives 400; with a 300-wide bar
            // and a 200-wide dialog, Left is 400 + 150 - 100 = 450.
            PresentationSource source = PresentationSource.FromVisual(mPb);
            System.Windows.Point p = mPb.PointToScreen(new System.Windows.Point(0, 0));

            this.Left = (p.X /
                    source.CompositionTarget.TransformToDevice.M11) +
                    (mPb.ActualWidth / 2) -
                    (this.Width / 2);

            // The dialog's bottom edge sits at the top of the progress bar. The Y value is also
            // scaled by M11.
            this.Top = p.Y / source.CompositionTarget.TransformToDevice.M11 - Height;

            this.tbCreateVolumeMin.Text = mMinSize.ToFileSize();
            this.tbCreateVolumeMax.Text = (mPartitionSize * 512).ToFileSize();
            this.tbCreateVolumeSize.Text = (mPartitionSize * 512).ToFileSize();
            // The midpoint label sits halfway between the minimum and the full partition. For
            // 2,097,152 sectors (1,073,741,824 bytes) and a 104,857,600-byte minimum, it is
            // 484,442,112 + 104,857,600 = 589,299,712 bytes.
            this.tbCreateVolumeMid.Text = ((((mPartitionSize * 512) - mMinSize)/2) + mMinSize).ToFileSize();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            mVolumeLabel = this.textVolume.ToString();
            DialogResult = true;
        }   

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// The result is in sectors. At slider 0 it is the minimum converted to sectors. Otherwise
        /// it is the slider percentage of the partition, so 50 on 2,097,152 sectors gives
        /// 1,048,576, but never less than the minimum the label shows.
        /// </summary>
        public UInt64 GetVolumeSize()
        {
            if (this.slider.Value == 0)
            {
                return mMinSize / 512;
            }

            // The cast drops any fractional sector before the result is compared with the minimum.
            return Math.Max((UInt64)((this.slider.Value/100) * mPartitionSize), mMinSize / 512);
        }

        /// <summary>
        /// Returns the text box contents exactly as typed, with no trimming or checking.
        /// </summary>
        public String GetVolumeLabel()
        {
            return this.textVolume.Text.ToString();
        }

        private void slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider can raise this event while the XAML is still loading, before
            // tbCreateVolumeSize has been connected.
            if (tbCreateVolumeSize != null)
            {
                if (this.slider.Value != 0)
                {
                    // For example, 25% of 2,097,152 sectors is 524,288 sectors, or 268,435,456
                    // bytes, and that is shown. At 5% the result is 104,857 sectors (53,686,784
                    // bytes), which is below a 100 MB minimum, so the minimum is shown instead.
                    UInt64 temp = (UInt64)(mPartitionSize * (this.slider.Value / 100));
                    if (temp * 512 > mMinSize)
                    {
                        tbCreateVolumeSize.Text = (temp * 512).ToFileSize();
                        return;
                    }
                }

                tbCreateVolumeSize.Text = mMinSize.ToFileSize();
            }
        }
	}
}
