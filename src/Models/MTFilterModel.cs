/*
 * Holds the option sets of a filter panel: selectable name lists, numeric ranges, and category and
 * country lists. Each property goes through SetProperty, so a bound view is told when a whole list
 * or range object is replaced. The current selection lives on the items themselves through their
 * IsSelected flags, which also notify, while additions and removals inside a plain List are not
 * observed.
 */
using Prism.Mvvm;
using System.Collections.Generic;
using System.Linq;

namespace DalroTia.Resources.Models;

/// <summary>
/// Each property is replaced as a whole. SetProperty compares with the default equality, so
/// assigning the same List or range instance again raises no notification.
/// </summary>
internal class MTFilterModel : BindableBase
{
    private List<MTFilterItemModel> _type;

    private List<MTFilterItemModel> _orderby;

    private List<MTFilterItemModel> _movieRatings;

    private List<MTFilterItemModel> _tvRatings;

    private List<MTFilterItemModel> _quality;

    private MTFilterRangeModel _imdb;

    private MTFilterRangeModel _tomato;

    private MTFilterRangeModel _year;

    private List<CatListItem> _catList;

    private List<CatListItem> _catListSingle;

    private Country_list _countryList;

    private Country_list _countryListSingle;

    public List<MTFilterItemModel> Type
    {
        get { return _type; }
        set { SetProperty(ref _type, value); }
    }

    public List<MTFilterItemModel> Orderby
    {
        get { return _orderby; }
        set { SetProperty(ref _orderby, value); }
    }

    public List<MTFilterItemModel> MovieRatings
    {
        get { return _movieRatings; }
        set { SetProperty(ref _movieRatings, value); }
    }

    public List<MTFilterItemModel> TvRatings
    {
        get { return _tvRatings; }
        set { SetProperty(ref _tvRatings, value); }
    }

    public List<MTFilterItemModel> Quality
    {
        get { return _quality; }
        set { SetProperty(ref _quality, value); }
    }

    public MTFilterRangeModel Imdb
    {
        get { return _imdb; }
        set { SetProperty(ref _imdb, value); }
    }

    public MTFilterRangeModel Tomato
    {
        get { return _tomato; }
        set { SetProperty(ref _tomato, value); }
    }

    public MTFilterRangeModel Year
    {
        get { return _year; }
        set { SetProperty(ref _year, value); }
    }

    public List<CatListItem> CatList
    {
        get { return _catList; }
        set { SetProperty(ref _catList, value); }
    }

    public List<CatListItem> CatListSingle
    {
        get { return _catListSingle; }
        set { SetProperty(ref _catListSingle, value); }
    }

    public Country_list CountryList
    {
        get { return _countryList; }
        set { SetProperty(ref _countryList, value); }
    }

    public Country_list CountryListSingle
    {
        get { return _countryListSingle; }
        set { SetProperty(ref _countryListSingle, value); }
    }
}

/// <summary>
/// One named option in a filter list. Changing IsSelected notifies, so several items can be toggled
/// independently within a list.
/// </summary>
public class MTFilterItemModel : BindableBase
{
    private string _name;

    private bool _isSelected;

    public string Name
    {
        get { return _name; }
        set { SetProperty(ref _name, value); }
    }

    public bool IsSelected
    {
        get { return _isSelected; }
        set { SetProperty(ref _isSelected, value); }
    }
}

/// <summary>
/// A numeric span shared by the IMDb, Tomato and Year filters. Start and End are not checked
/// against each other, so Start may exceed End.
/// </summary>
public class MTFilterRangeModel : BindableBase
{
    private double _start;

    private double _end;

    public double Start
    {
        get { return _start; }
        set { SetProperty(ref _start, value); }
    }

    public double End
    {
        get { return _end; }
        set { SetProperty(ref _end, value); }
    }
}

public class TopListItem : BindableBase
{
    public string display_name { get; set; }

    public string id { get; set; }

    /// <summary>
    /// Brush is a plain WPF brush property and is not notified when replaced.
    /// </summary>
    public System.Windows.Media.Brush Brush { get; set; }

    /// <summary>
    /// Nullable, so a top-list entry can be selected, cleared or left undetermined (null).
    /// </summary>
    private bool? _isSelected;
    public bool? IsSelected
    {
        get { return _isSelected; }
        set { SetProperty(ref _isSelected, value); }
    }
}

public class CatListItem : BindableBase
{
    private bool _isSelected;

    public bool IsSelected
    {
        get { return _isSelected; }
        set { SetProperty(ref _isSelected, value); }
    }

    /// <summary>
    /// These fields are plain auto-properties, and only IsSelected notifies.
    /// </summary>
    public int id { get; set; }

    public string? name { get; set; }

    public string? mark { get; set; }

    public int hot { get; set; }

    public string? img { get; set; }
}

public class Country_listItem : BindableBase
{
    private bool _isSelected;
    /// <summary>
    /// The first character of country, upper-cased. For example, "japan" gives "J", and a null
    /// country gives an empty string.
    /// </summary>
    public string First => $"{country?.FirstOrDefault()}".ToUpper();

    public bool IsSelected
    {
        get { return _isSelected; }
        set { SetProperty(ref _isSelected, value); }
    }

    public string country { get; set; }

    public int total { get; set; }

    public string icon { get; set; }
}

public class Country_list : BindableBase
{
    /// <summary>
    /// country_list is a plain property, while country_list_important and IsMore notify, so a view
    /// can swap the important subset or toggle the expanded state in place.
    /// </summary>
    public List<Country_listItem>? country_list { get; set; }

    private List<Country_listItem>? _country_list_important;
    public List<Country_listItem>? country_list_important
    {
        get { return _country_list_important; }
        set { SetProperty(ref _country_list_important, value); }
    }

    private bool _isMore;
    public bool IsMore
    {
        get { return _isMore; }
        set { SetProperty(ref _isMore, value); }
    }
}
