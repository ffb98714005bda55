/*
 * Edits a MongoDB script in a dialog, writing each text change straight into the
 * ExecuteScriptModel it was given. ShowCustomDialog creates the dialog, and it must be called
 * before Loaded fires or any button is clicked, because both use _dialog. On load the control
 * requires a MongoDB bin path setting and opens the MongoDb settings when none is set. Save
 * exposes the edited model through ExecuteScript, and Close sets it to null. Test runs the current
 * text in a separate test dialog.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.Windows;

namespace SQLServer2MongoDb.Views.Query
{
	/// <summary>
	/// Interaction logic for ExecuteMongoScriptUserControl.xaml
	/// </summary>
	public partial class ExecuteMongoScriptUserControl : UserControl
	{
		public ExecuteScriptModel ExecuteScript { get; private set; }

		DialogWindow _dialog;

		ViewModels.QueryViewModel _query;

		public ExecuteMongoScriptUserControl(ExecuteScriptModel viewModel, ViewModels.QueryViewModel query)
		{
			InitializeComponent();

          
            _query = query;
			this.DataContext = viewModel;

			// Shows the existing script; from here on, TextChanged keeps the model's Script in
			// step with the editor.
			functionContentTxt.Text = viewModel.Script;

			Loaded += ExecuteMongoScriptUserControl_Loaded;
		}

		private void ExecuteMongoScriptUserControl_Loaded(object sender, RoutedEventArgs e)
		{
			if (string.IsNullOrEmpty(GeneralSetting.Instance.SettingData.MongoDbBinPath))
			{
				MessageBox.Show("Please select mongodb bin path to continue!");

				Global.LayoutViewModel.ShowSetting("MongoDb");

				// Checked again after the settings view returns, so the dialog closes only if the
				// user still left the path empty.
				if (string.IsNullOrEmpty(GeneralSetting.Instance.SettingData.MongoDbBinPath))
				{
					_dialog.Close();
				}
			}
		}

		private void functionContentTxt_TextChanged(object sender, EventArgs e)
		{
			(this.DataContext as ExecuteScriptModel).Script = functionContentTxt.Text;
		}

		public void ShowCustomDialog()
		{
			_dialog = new DialogWindow(this, "Execute mongodb script");
			_dialog.ShowCustomDialog();
		}

		private void SaveButton_Click(object sender, RoutedEventArgs e)
		{
			// This is the same model instance passed to the constructor, and its Script already
			// holds the editor text.
			ExecuteScript = this.DataContext as ExecuteScriptModel;	
			
			_dialog.Close();
		}

		private void TestButton_Click(object sender, RoutedEventArgs e)
		{
			// Whitespace-only scripts are not tested; otherwise the trimmed text is run.
			if(string.IsNullOrWhiteSpace(functionContentTxt.Text))
			{
				return;
			}
			var view = new TestMongoScriptUserControl();
			view.ShowCustomDialog(functionContentTxt.Text.Trim(), _query);
		}

		private void CloseButton_Click(object sender, RoutedEventArgs e)
		{
			ExecuteScript = null;
			_dialog.Close();
		}
	}
}
