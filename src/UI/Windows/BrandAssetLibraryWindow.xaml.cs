/*
 * Shows the account's cloud brand assets, lets the user upload, delete or pick one, and keeps
 * local cached copies for previews. When the window loads, RefreshAsync downloads the asset list,
 * resolves each item's preview to a cached file where possible and refills Assets newest first.
 * Upload and delete call the API and then either refetch the list or remove the item locally.
 * Status and SelectedAsset raise no change notifications, so every change to Status is followed by
 * RefreshBindings, which resets DataContext so that bindings read the values again. OnUseClick
 * closes with a true result only when an asset is selected, and that asset stays in SelectedAsset.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Rhino;
using Rhino.ApplicationSettings;
using NorviLin.Core.Services.Cloud;

namespace NorviLin.UI.Windows
{
    /// <summary>Item of the cloud brand-asset library. One element = one row.</summary>
    public sealed class BrandAssetVm
    {
        /// <summary>
        /// Falls back to the asset's URL as the preview when no cached file path was obtained.
        /// </summary>
        internal BrandAssetVm(CalsavexCloudBrandAsset asset, string? previewPath)
        {
            Asset = asset;
            PreviewPath = previewPath ?? asset.Url;
        }

        internal CalsavexCloudBrandAsset Asset { get; }

        public string Id => Asset.Id;
        public string Name => Asset.Name;
        /// <summary>
        /// Only the kind "logo" gets a display label; any other kind is shown as stored.
        /// </summary>
        public string KindLabel => Asset.Kind == "logo" ? "Logotipo" : Asset.Kind;
        /// <summary>
        /// Rounds the size to whole kilobytes with a floor of 1, so 300 bytes shows as 1 KB and
        /// 3000 bytes as 3 KB.
        /// </summary>
        public string SizeLabel => $"{Math.Max(1, Asset.SizeBytes / 1024.0):0} KB";
        public string PreviewPath { get; }
    }

    public partial class BrandAssetLibraryWindow : Window
    {
        private readonly CalsavexCloudConfig _config;
        private readonly CalsavexCloudSession _session;
        private readonly CalsavexCloudApiClient _api = new CalsavexCloudApiClient();
        private readonly BrandAssetCacheService _cache = new BrandAssetCacheService();

        public ObservableCollection<BrandAssetVm> Assets { get; } = new ObservableCollection<BrandAssetVm>();
        public string Status { get; private set; } = "Cargando biblioteca…";

        internal BrandAssetLibraryWindow(CalsavexCloudConfig config, CalsavexCloudSession session)
        {
            InitializeComponent();
            ApplyRhinoTheme();
            _config = config;
            _session = session;
            DataContext = this;
            // The first fetch waits until the window has loaded; RefreshAsync catches its own
            // errors and reports them through Status.
            Loaded += async (_, _) => await RefreshAsync();
        }

        public BrandAssetVm? SelectedAsset { get; set; }

        private async Task RefreshAsync()
        {
            try
            {
                Status = "Cargando recursos…";
                RefreshBindings();
                // Status is pushed to the view before the network call, so the loading text shows
                // while the request runs.
                var items = await _api.GetBrandAssetsAsync(_config, _session.AccessToken, CancellationToken.None);
                Assets.Clear();
                // Newest assets come first, ordered by CreatedAt.
                foreach(var asset in items.OrderByDescending(x => x.CreatedAt))
                {
                    // Use local cache if available; otherwise fetch.
                    string? path = _cache.GetCachedPath(asset.Id);
                    // If the download fails, path stays null, and that row previews from the
                    // remote URL instead of a local file.
                    if(path == null)
                    {
                        try { path = await _cache.EnsureCachedAsync(asset.Id, asset.Url, asset.MimeType, CancellationToken.None); }
                        catch { /* leave the URL as preview */ }
                    }
                    Assets.Add(new BrandAssetVm(asset, path));
                }
                Status = Assets.Count == 0
                    ? "Aún no hay recursos. Sube un logo, firma o imagen."
                    : $"{Assets.Count} recurso(s) disponibles en tu cuenta.";
                RefreshBindings();
            }
            catch(Exception ex)
            {
                // A failed fetch leaves the previous list in place, because Clear runs only after
                // the call returns.
                Status = "No se pudo cargar la biblioteca: " + ex.Message;
                RefreshBindings();
            }
        }

        private async void OnRefreshClick(object sender, RoutedEventArgs e) => await RefreshAsync();

        private async void OnUploadClick(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Subir recurso de marca",
                Filter = "Imágenes (*.png;*.jpg;*.jpeg;*.webp;*.svg)|*.png;*.jpg;*.jpeg;*.webp;*.svg",
                Multiselect = false,
            };
            if(dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                var filename = System.IO.Path.GetFileName(dialog.FileName);
                // Only .png, .webp and .svg map to their own types; .jpg, .jpeg and any other
                // extension are sent as image/jpeg.
                var mime = System.IO.Path.GetExtension(filename).ToLowerInvariant() switch
                {
                    ".png" => "image/png",
                    ".webp" => "image/webp",
                    ".svg" => "image/svg+xml",
                    _ => "image/jpeg",
                };
                // Every upload is tagged as a logo, and its display name is the file name without
                // its extension.
                var kind = "logo";
                var bytes = await System.IO.File.ReadAllBytesAsync(dialog.FileName);
                var name = System.IO.Path.GetFileNameWithoutExtension(filename);
                var created = await _api.UploadBrandAssetAsync(_config, _session.AccessToken, filename, mime, kind, name, bytes, CancellationToken.None);

                // Stores a local copy of the new asset before the list is reloaded from the
                // server.
                await _cache.EnsureCachedAsync(created.Id, created.Url, created.MimeType, CancellationToken.None);
                Status = "Recurso subido correctamente.";
                await RefreshAsync();
            }
            catch(Exception ex)
            {
                Status = "No se pudo subir el recurso: " + ex.Message;
                RefreshBindings();
            }
        }

        private async void OnDeleteClick(object sender, RoutedEventArgs e)
        {
            // Without a selection the button does nothing, and the user must confirm with Yes
            // before the request is sent.
            if(SelectedAsset == null)
            {
                return;
            }
            if(MessageBox.Show("¿Eliminar '" + SelectedAsset.Name + "' de tu biblioteca?", "Confirmar",
                   MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }
            try
            {
                await _api.DeleteBrandAssetAsync(_config, _session.AccessToken, SelectedAsset.Id, CancellationToken.None);
                // The item is removed locally only after the server call succeeds, and the list is
                // not refetched.
                Assets.Remove(SelectedAsset);
                Status = "Recurso eliminado.";
                RefreshBindings();
            }
            catch(Exception ex)
            {
                Status = "No se pudo eliminar: " + ex.Message;
                RefreshBindings();
            }
        }

        private void OnUseClick(object sender, RoutedEventArgs e)
        {
            // Without a selection the window stays open.
            if(SelectedAsset != null)
            {
                DialogResult = true;
                Close();
            }
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Runs synchronously on the UI thread at data-binding priority; clearing and then
        /// restoring DataContext makes every binding read its source again, including properties
        /// such as Status that raise no change notification.
        /// </summary>
        private void RefreshBindings()
        {
            Dispatcher.Invoke(DispatcherPriority.DataBind, new Action(() =>
            {
                DataContext = null;
                DataContext = this;
            }));
        }

        private void ApplyRhinoTheme()
        {
            // Lightweight theme: pull the same palette colours the editor uses.
            var background = AppearanceSettings.GetPaintColor(PaintColor.PanelBackground);
            var foreground = AppearanceSettings.GetPaintColor(PaintColor.TextEnabled);
            // GetBrightness is HSL lightness, not the BT.709 luminance used by the APU editor:
            // pure blue (0, 0, 255) gives 0.5 here and counts as light, while the editor treats it
            // as dark.
            var isDark = background.GetBrightness() < 0.5f;
            base.Resources["PanelBackgroundBrush"] = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(background.A, background.R, background.G, background.B));
            // In a dark theme the text is a fixed light grey of 224; otherwise Rhino's text colour
            // is used with alpha forced to opaque.
            base.Resources["PanelForegroundBrush"] = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(255,
                    isDark ? (byte)224 : foreground.R,
                    isDark ? (byte)224 : foreground.G,
                    isDark ? (byte)224 : foreground.B));
        }
    }
}
