/*
 * Edits a query's data integrity settings in a dialog. The editing is done on a UI clone of the
 * query's DataIntegrity, so the query's own model is not changed here. Save validates the edits
 * and exposes them through DataIntegrity, while Close sets it to null, so the caller can tell a
 * cancel from a save. Dialog must be assigned before either button is used.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Windows;

namespace SQLServer2MongoDb.Views.Query {
	/// <summary>
	/// Interaction logic for DataIntegrityUserControl.xaml
	/// </summary>
	public partial class DataIntegrityUserControl : UserControl {
		public DataIntegrityModel DataIntegrity { get; private set; }

		public DialogWindow Dialog { get; set; }

		ViewModels.QueryViewModel _query;

		public DataIntegrityUserControl(ViewModels.QueryViewModel query) {
			_query = query;
			InitializeComponent();

			this.DataContext = query.Query.DataIntegrity.CloneUI();

		}

		private void SaveButton_Click(object sender, RoutedEventArgs e) {
			try {
				DataIntegrity = new DataIntegrityModel();
				DataIntegrity.CopyFrom(this.DataContext as DataIntegrityModel);

				// Empty filters are dropped before the deleted-field check. A failed check shows
				// its message and leaves the dialog open.
				DataIntegrity.RemoveEmptyFilter();
				if(DataIntegrity.AddFieldToCollection && string.IsNullOrWhiteSpace(DataIntegrity.DeletedField)) {
					throw new Exception("Please enter deleted filed");
				}
				Dialog.Close();
			}
			catch(Exception ex) {
				MessageBox.Show(ex.Message);
			}
		}

		private void CloseButton_Click(object sender, RoutedEventArgs e) {
			DataIntegrity = null;
			Dialog.Close();
		}
	}
}
