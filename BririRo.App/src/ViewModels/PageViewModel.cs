/*
 * Base for page view models, holding a title and description fixed at construction.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace BririRo.App.ViewModels;

public abstract class PageViewModel : ObservableObject
{
    protected PageViewModel(string title, string description)
    {
        Title = title;
        Description = description;
    }

    public string Title { get; }
    public string Description { get; }
}
