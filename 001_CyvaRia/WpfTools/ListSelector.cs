using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;

namespace CyvaRia
{
	/// <summary>
	/// A list of names of which the user chooses several; the choice outlives a new offer of the names it holds.
	/// </summary>
	public class ListSelector : ListBox
	{
		private readonly ObservableCollection<string> items = new ObservableCollection<string>();

		public ListSelector()
		{
			SelectionMode = SelectionMode.Multiple;
			ItemsSource = items;
		}

		public IEnumerable<string> AvailableItems
		{
			get { return items; }
			set
			{
				string[] chosen = SelectedItems;
				items.Clear();
				foreach (string name in value ?? Enumerable.Empty<string>()) items.Add(name);
				foreach (string name in chosen.Where(items.Contains)) base.SelectedItems.Add(name);
			}
		}

		public new string[] SelectedItems => base.SelectedItems.Cast<string>().ToArray();

		/// <summary>
		/// Chooses the name, offering it first when it is not offered.
		/// </summary>
		public void Add(string name)
		{
			if (!items.Contains(name)) items.Add(name);
			if (!base.SelectedItems.Contains(name)) base.SelectedItems.Add(name);
		}
	}
}
