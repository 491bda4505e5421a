/*
 * Shows each element of ItemsSource as a view built from ItemTemplate, stacked vertically. The
 * whole stack is rebuilt whenever the source, the template or an observable source's contents
 * change.
 */
namespace Evdanex.AppStudio.Client.Views
{
using System;
using System.Linq;
using Evdanex.AppStudio.Client;
using Evdanex.AppStudio.Client.ViewModels;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Extensions;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using Xamarin.Forms.Internals;
using Xamarin.Essentials;
using Xamarin.Forms;

	public class SimpleListView : ContentView
	{
	    IDisposable _dispSource;

	    public IEnumerable ItemsSource
	    {
	        get => _itemsSource;
	        set
	        {
	            _itemsSource = value;
               
	            // The old collection subscription is disposed before the new one is made, so an
	            // earlier source can no longer trigger refills.
	            _dispSource?.Dispose();
	            _dispSource = null;

	            if (_itemsSource is INotifyCollectionChanged incc)
	            {
	                _dispSource = incc.SubscribeToCollectionChanged(FillList);
	                _dispSource.Stick(this);
	            }

	            FillList();
	        }
	    }
	    void FillList()
	    {
	        // Children are cleared first, so a missing template or source leaves an empty list
	        // rather than stale items.
	        _stack.Children.Clear();

	        var itemTemplate = ItemTemplate;
	        if(itemTemplate == null)
	            return;

	        // The source is copied to a list before the views are built.
	        var lst = ItemsSource?.Cast<object>().ToList();
	        if (lst == null)
	            return;

	        foreach (var o in lst)
	        {
	            // Each element gets a fresh view from the template; content that is not a View is
	            // skipped.
	            var el = ((ElementTemplate)itemTemplate).CreateContent() as View;
	            if(el == null)
	                continue;
	            el.BindingContext = o;
	            _stack.Children.Add(el);
	        }
	    }

	    public DataTemplate ItemTemplate
	    {
	        get => _itemTemplate;
	        set
	        {
	            _itemTemplate = value;
	            FillList();
	        }
	    }

	    DataTemplate _itemTemplate;

	    IEnumerable _itemsSource;
	    readonly Layouts.StackLayout _stack;

	    public SimpleListView()
	    {
	        _stack = new Layouts.StackLayout
	        {
	            Orientation = StackOrientation.Vertical
	        };
	        Content = _stack;
	    }
	}
}
