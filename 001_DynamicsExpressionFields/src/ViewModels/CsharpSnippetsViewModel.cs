/*
 * Loads the snippet catalog once and exposes a filtered view of it for binding. GroupsList is
 * built once in the constructor from the distinct snippet groups. Setting SelectedGroup rebuilds
 * SnippetsList from the full catalog, so filters never stack. ClearFilterCommand sets the
 * selection back to null, which restores every snippet. Each property setter raises
 * PropertyChanged so bound views refresh.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using DynamicsExpressionFields.Commanding;
using DynamicsExpressionFields.DataModels;
using DynamicsExpressionFields.Extensions;

namespace DynamicsExpressionFields.ViewModels
{
    public class CsharpSnippetsViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Holds the full catalog and is never reassigned after the constructor, so every filter
        /// starts from it.
        /// </summary>
        private readonly List<Snippet> _allSnippets;
        private List<Snippet> _snippetsList;

        public List<Snippet> SnippetsList
        {
            get { return _snippetsList; }
            set
            {
                _snippetsList = value;
                OnNotifyPropertyChanged("SnippetsList");
            }
        }

        private List<Tuple<string, string>> _groupsList;

        public List<Tuple<string, string>> GroupsList
        {
            get { return _groupsList; }
            set
            {
                _groupsList = value;
                OnNotifyPropertyChanged("GroupsList");
            }
        }

        private Tuple<string, string> _selectedGroup;

        public Tuple<string, string> SelectedGroup
        {
            get { return _selectedGroup; }
            set
            {
                _selectedGroup = value;
                OnNotifyPropertyChanged("SelectedGroup");
                // Matches on Item1 alone, so snippets whose groups share Item1 but differ in Item2
                // are all shown.
                if (SelectedGroup != null)
                    SnippetsList = _allSnippets.Where(s => s.Group.Item1 == SelectedGroup.Item1).ToList();
                else
                    SnippetsList = _allSnippets;
            }
        }

        public IRaisableCommand ClearFilterCommand { get; set; }

        public void ClearFilterCommandExecute()
        {
            SelectedGroup = null;
        }

        public CsharpSnippetsViewModel()
        {
            _allSnippets = AppExtensions.GetSnippets();
            SnippetsList = _allSnippets;

            // Tuple equality compares component values, so snippets sharing the same group pair
            // produce a single entry.
            GroupsList = SnippetsList.Select(s => s.Group).Distinct().ToList();


            ClearFilterCommand = CommandFactory.CreateCommand("",
                ClearFilterCommandExecute);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the event only when at least one handler is attached.
        /// </summary>
        private void OnNotifyPropertyChanged(String nomPropriete)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(nomPropriete));
            }
        }
    }
}
