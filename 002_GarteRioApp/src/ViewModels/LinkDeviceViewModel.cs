/*
 * Holds one bindable code value, seeded from a string-table entry.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GarteRio.Text;

namespace GarteRio.App.ViewModels;
public sealed partial class LinkDeviceViewModel : ObservableObject {
    [ObservableProperty] private string code = StringTable.guh();
}
