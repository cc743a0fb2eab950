/*
 * Dialog that edits API profiles on a copied list and hands the result out only on Save: Profiles
 * and SelectedProfileId stay empty until OnSaveClick fills them and closes with a true dialog
 * result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NorviLin.Core.Services.Products;

namespace NorviLin.UI.Windows
{
    public partial class ProductApiConfigWindow : Window
    {
        private readonly ObservableCollection<ProductApiProfile> _profiles;

        public ProductApiConfigWindow(IEnumerable<ProductApiProfile> profiles, string selectedProfileId)
        {
            InitializeComponent();
            // Se edita una copia: Cancelar deja los perfiles como estaban.
            _profiles = new ObservableCollection<ProductApiProfile>((profiles ?? Enumerable.Empty<ProductApiProfile>())
                .Select(p => new ProductApiProfile { Id = p.Id, Name = p.Name, BaseUrl = p.BaseUrl, Endpoint = p.Endpoint, Login = p.Login, ApiKey = p.ApiKey }));
            ProfilesGrid.ItemsSource = _profiles;
            // Falls back to the first profile when the given id is absent, and to no selection
            // when the list is empty.
            ProfilesGrid.SelectedItem = _profiles.FirstOrDefault(p => p.Id == selectedProfileId) ?? _profiles.FirstOrDefault();
        }

        public List<ProductApiProfile> Profiles { get; private set; } = new();

        public string SelectedProfileId { get; private set; } = string.Empty;

        private void OnAddProfileClick(object sender, RoutedEventArgs e)
        {
            // The id is a new 32-digit GUID without dashes. The name counts from the current size,
            // so with three profiles it is "API 4", and it can repeat a name still present after a
            // deletion.
            var profile = new ProductApiProfile { Id = Guid.NewGuid().ToString("N"), Name = $"API {_profiles.Count + 1}" };
            _profiles.Add(profile);
            ProfilesGrid.SelectedItem = profile;
        }

        private void OnDeleteProfileClick(object sender, RoutedEventArgs e)
        {
            if (ProfilesGrid.SelectedItem is ProductApiProfile profile)
                _profiles.Remove(profile);
        }

        private void OnSaveClick(object sender, RoutedEventArgs e)
        {
            // Commits a row still being edited, so its typed values are in the copy before the
            // copy is taken.
            ProfilesGrid.CommitEdit(DataGridEditingUnit.Row, true);
            Profiles = _profiles.ToList();
            SelectedProfileId = (ProfilesGrid.SelectedItem as ProductApiProfile)?.Id ?? string.Empty;
            DialogResult = true;
        }
    }
}
