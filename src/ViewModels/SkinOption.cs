using System.Windows.Media;
using StalkerLauncher.Models;
using StalkerLauncher.Mvvm;

namespace StalkerLauncher.ViewModels;

/// <summary>Лицо в списке выбора; картинку ставит SkinImageLoader, когда она скачается.</summary>
public sealed class SkinOption(SkinInfo info) : ObservableObject
{
    public string Id => info.Id;
    public string Name => info.Name;
    public string Face => info.Face;
    /// <summary>
    /// A null or any other gender counts as male. "Female" counts as female because case is
    /// ignored.
    /// </summary>
    public bool IsFemale => string.Equals(info.Gender, "female", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// SetProperty raises the change notification, so the picture appears when it is set after the
    /// download finishes.
    /// </summary>
    public ImageSource? Image { get => _image; set => SetProperty(ref _image, value); }
    private ImageSource? _image;
}
