/*
 * Holds bindable login and password values, both seeded from the same string-table entry.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GarteRio.Text;

namespace GarteRio.App.ViewModels;
public sealed partial class LoginViewModel : ObservableObject {
    [ObservableProperty] private string login = StringTable.guh();
    [ObservableProperty] private string password = StringTable.guh();
}
