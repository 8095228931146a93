/*
 * Keeps an editable list of custom service URLs in step with the stored app settings. LoadAsync
 * must run first: it replaces the cached settings object and refills Links. The add and remove
 * commands then rewrite CustomServiceUrls from Links and save that same settings object back
 * through the store.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using GarteRio.App.Models;
using GarteRio.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteRio.App.ViewModels;

public partial class ServiceLinksViewModel : ObservableObject
{
    private readonly AppSettingsStore _store;
    private AppSettings _settings = new();

    [ObservableProperty] private string? _selectedUrl;
    [ObservableProperty] private string _newUrl = string.Empty;

    public ObservableCollection<string> Links { get; } = [];

    public ServiceLinksViewModel(AppSettingsStore store) => _store = store;

    public async Task LoadAsync()
    {
        _settings = await _store.LoadAsync();
        Links.Clear();
        foreach (var url in _settings.CustomServiceUrls)
            Links.Add(url);
    }

    [RelayCommand]
    private async Task AddAsync()
    {
        var url = NewUrl.Trim();
        if (string.IsNullOrEmpty(url))
            return;
        if (!url.StartsWith("http://", System.StringComparison.OrdinalIgnoreCase)
            && !url.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase))
        {
            url = "https://" + url;
        }

        // Duplicates are matched case-sensitively after that normalisation, and the input is
        // cleared without saving.
        if (Links.Contains(url))
        {
            NewUrl = string.Empty;
            return;
        }

        Links.Add(url);
        // The whole list is saved, not just the new entry.
        _settings.CustomServiceUrls = Links.ToList();
        await _store.SaveAsync(_settings);
        NewUrl = string.Empty;
    }

    [RelayCommand]
    private async Task RemoveAsync()
    {
        if (SelectedUrl is null)
            return;
        Links.Remove(SelectedUrl);
        _settings.CustomServiceUrls = Links.ToList();
        await _store.SaveAsync(_settings);
        SelectedUrl = null;
    }
}
