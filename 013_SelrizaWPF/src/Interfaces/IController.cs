using System.Collections.Generic;
using System.Windows;

namespace Selriza.WPF.Interfaces
{
    /// <summary>
    /// Contract for master-detail form and list object controller
    /// </summary>
    public interface IController
    {
        /// <summary>
        /// Called when a list item double clicked
        /// </summary>
        /// <param name="item">Actual instance in interest</param>
        void OnRowItemClicked(DataItem item);

        /// <summary>
        /// Called when row item requests detail display
        /// </summary>
        /// <param name="instance">Actual instance in interest</param>
        void OnRowDetailRequested(object instance);

        /// <summary>
        /// Called when a row item selected
        /// </summary>
        /// <param name="instance">Selected instance</param>
        void OnRowSelectionChanged(object instance);

        /// <summary>
        /// Called from view, when sorting order changes for listview
        /// </summary>
        /// <param name="sortmode"></param>
        void OnColumnOrderChanged(Selriza.LINQ.SortMode sortmode);

        /// <summary>
        /// Forces data context reload
        /// </summary>
        void Reload();

        /// <summary>
        /// Reload with a parent instance
        /// </summary>
        /// <param name="parent"></param>
        void Reload(string parent);

        /// <summary>
        /// Simple locate anywhere in the context with terms
        /// </summary>
        /// <param name="searchterms"></param>
        void Search(string searchterms);

        /// <summary>
        /// Updates the given instance
        /// </summary>
        /// <param name="instance"></param>
        void Save(object instance);

        /// <summary>
        /// Returns a list source typed <T> as IList
        /// </summary>
        /// <typeparam name="T">Entity type of the list</typeparam> 
        /// <returns>List's content</returns>
        IList<T> GetListSource<T>();

        /// <summary>
        /// Returns a list source typed <T> as IList
        /// </summary>
        /// <typeparam name="T">Entity type of the list</typeparam> 
        /// <param name="undefinedentry">Custom 'Please select' entry</param>
        /// <returns>List's content with undefined/empty instance</returns>
        IList<T> GetListSource<T>(T undefinedentry);

        /// <summary>
        /// A ListView, that exhibits data
        /// </summary>
        IDataListView View { get; set; }

        /// <summary>
        /// Owner's name
        /// </summary>
        string Key { get; }
        
        /// <summary>
        /// Flags details dialog to show search with its owner list
        /// </summary>
        bool SearchOwner { get; }
        
        /// <summary>
        /// True when details for this controller open through the generic dialog rather than a
        /// type-specific one.
        /// </summary>
        bool GenericDialog { get; }

        /// <summary>
        /// Updates other controller about change
        /// </summary>
        /// <param name="changedtype">Object type changed</param>
        void AnnounceChange(string changedtype);

        /// <summary>
        /// Programmatically completes, creating necessary links w/ other list values
        /// </summary>
        /// <param name="item">Item to be completed</param>
        object Complete(object item);
    }
}
