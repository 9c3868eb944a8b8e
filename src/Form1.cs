namespace DupRemove
{
	using System;
	using System.Drawing;
	using System.Collections;
	using System.ComponentModel;
	using System.Windows.Forms;
	using System.Data;
	using System.Data.Odbc;
	using System.Data.SqlClient;

	/// <summary>
	/// Summary description for Form1.
	/// </summary>
	public class Form1 : System.Windows.Forms.Form
	{
		private System.Windows.Forms.TabControl tabControl1;
		private System.Windows.Forms.TabPage tabPage1;
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.Button m_findDuplicatesButton;
		private System.Windows.Forms.Button m_removeDuplicatesButton;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.ListBox m_duplicatesList;
		private System.Windows.Forms.DataGrid m_duplicateGrid;
		private System.Collections.ArrayList m_duplicateRecords;
		private System.Windows.Forms.ComboBox m_tables;
		private System.Windows.Forms.Label label5;
		private System.Collections.ArrayList m_errors;
		private System.Windows.Forms.ProgressBar m_progressBar;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		protected string m_sDSN = "BelvatroCollaborationSuite";
		protected OdbcConnection m_connection = null;

		public Form1()
		{
			// Required designer code
			InitializeComponent();
			
			// Save duplicate records here
			m_duplicateRecords = new ArrayList();

			// If opening the first DSN fails, the other DSN is tried. Only the second failure ends
			// up in Main as an error message.
			try
			{
				// Add item to combo box
				m_tables.Items.Add("Appointments");
				m_tables.Items.Add("Contacts");
				m_tables.Items.Add("Tasks");
				m_tables.Items.Add("NoteItems");
				m_tables.Items.Add("MailMessages");
				m_tables.SelectedIndex = 0;

				// Save errors here (such as can't delete this record)
				m_errors = new ArrayList();

				// Open database
				m_connection = new OdbcConnection("DSN=" + m_sDSN);
				m_connection.Open();
			}
			catch
			{	
				try
				{
					m_sDSN = "WorkgroupShare";
					m_connection = new OdbcConnection("DSN=" + m_sDSN);
					m_connection.Open();
				}
				catch (Exception e2)
				{
					throw new Exception("Failed to open the database! Exact error was:" + e2.Message);
				}
			}
		}


		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );

			// Close the database connection
			m_connection.Close();
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.tabControl1 = new System.Windows.Forms.TabControl();
			this.tabPage1 = new System.Windows.Forms.TabPage();
			this.m_progressBar = new System.Windows.Forms.ProgressBar();
			this.label5 = new System.Windows.Forms.Label();
			this.m_duplicateGrid = new System.Windows.Forms.DataGrid();
			this.m_duplicatesList = new System.Windows.Forms.ListBox();
			this.label3 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.m_removeDuplicatesButton = new System.Windows.Forms.Button();
			this.m_findDuplicatesButton = new System.Windows.Forms.Button();
			this.m_tables = new System.Windows.Forms.ComboBox();
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.tabControl1.SuspendLayout();
			this.tabPage1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.m_duplicateGrid)).BeginInit();
			this.SuspendLayout();
			// 
			// tabControl1
			// 
			this.tabControl1.Controls.AddRange(new System.Windows.Forms.Control[] {
																					  this.tabPage1});
			this.tabControl1.Location = new System.Drawing.Point(0, 8);
			this.tabControl1.Name = "tabControl1";
			this.tabControl1.SelectedIndex = 0;
			this.tabControl1.Size = new System.Drawing.Size(688, 576);
			this.tabControl1.TabIndex = 0;
			// 
			// tabPage1
			// 
			this.tabPage1.Controls.AddRange(new System.Windows.Forms.Control[] {
																				   this.m_progressBar,
																				   this.label5,
																				   this.m_duplicateGrid,
																				   this.m_duplicatesList,
																				   this.label3,
																				   this.label2,
																				   this.label1,
																				   this.m_removeDuplicatesButton,
																				   this.m_findDuplicatesButton,
																				   this.m_tables});
			this.tabPage1.Location = new System.Drawing.Point(4, 22);
			this.tabPage1.Name = "tabPage1";
			this.tabPage1.Size = new System.Drawing.Size(680, 550);
			this.tabPage1.TabIndex = 0;
			this.tabPage1.Text = "General";
			// 
			// m_progressBar
			// 
			this.m_progressBar.Location = new System.Drawing.Point(176, 76);
			this.m_progressBar.Name = "m_progressBar";
			this.m_progressBar.Size = new System.Drawing.Size(264, 16);
			this.m_progressBar.TabIndex = 11;
			this.m_progressBar.Visible = false;
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(49, 37);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(191, 23);
			this.label5.TabIndex = 10;
			this.label5.Text = "Find duplicates in the following table:";
			// 
			// m_duplicateGrid
			// 
			this.m_duplicateGrid.DataMember = "";
			this.m_duplicateGrid.HeaderForeColor = System.Drawing.SystemColors.ControlText;
			this.m_duplicateGrid.Location = new System.Drawing.Point(48, 104);
			this.m_duplicateGrid.Name = "m_duplicateGrid";
			this.m_duplicateGrid.Size = new System.Drawing.Size(616, 320);
			this.m_duplicateGrid.TabIndex = 7;
			// 
			// m_duplicatesList
			// 
			this.m_duplicatesList.Location = new System.Drawing.Point(248, 512);
			this.m_duplicatesList.Name = "m_duplicatesList";
			this.m_duplicatesList.Size = new System.Drawing.Size(120, 30);
			this.m_duplicatesList.TabIndex = 5;
			this.m_duplicatesList.Visible = false;
			// 
			// label3
			// 
			this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 16F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.label3.Location = new System.Drawing.Point(8, 440);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(24, 24);
			this.label3.TabIndex = 4;
			this.label3.Text = "3";
			// 
			// label2
			// 
			this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 16F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.label2.Location = new System.Drawing.Point(8, 72);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(24, 24);
			this.label2.TabIndex = 3;
			this.label2.Text = "2";
			// 
			// label1
			// 
			this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 16F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.label1.Location = new System.Drawing.Point(8, 32);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(24, 24);
			this.label1.TabIndex = 2;
			this.label1.Text = "1";
			// 
			// m_removeDuplicatesButton
			// 
			this.m_removeDuplicatesButton.Location = new System.Drawing.Point(48, 440);
			this.m_removeDuplicatesButton.Name = "m_removeDuplicatesButton";
			this.m_removeDuplicatesButton.Size = new System.Drawing.Size(128, 23);
			this.m_removeDuplicatesButton.TabIndex = 1;
			this.m_removeDuplicatesButton.Text = "&Remove duplicates";
			this.m_removeDuplicatesButton.Click += new System.EventHandler(this.m_removeDuplicatesButton_Click);
			// 
			// m_findDuplicatesButton
			// 
			this.m_findDuplicatesButton.Location = new System.Drawing.Point(48, 72);
			this.m_findDuplicatesButton.Name = "m_findDuplicatesButton";
			this.m_findDuplicatesButton.Size = new System.Drawing.Size(112, 23);
			this.m_findDuplicatesButton.TabIndex = 0;
			this.m_findDuplicatesButton.Text = "&Find duplicates";
			this.m_findDuplicatesButton.Click += new System.EventHandler(this.m_findDuplicatesButton_Click);
			// 
			// m_tables
			// 
			this.m_tables.AllowDrop = true;
			this.m_tables.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.m_tables.Location = new System.Drawing.Point(240, 32);
			this.m_tables.Name = "m_tables";
			this.m_tables.Size = new System.Drawing.Size(200, 21);
			this.m_tables.TabIndex = 9;
			// 
			// Form1
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(688, 513);
			this.Controls.Add(this.tabControl1);
			this.Menu = this.mainMenu1;
			this.Name = "Form1";
			this.Text = "WorkgroupShare Duplicate Checker (v1.1)";
			this.tabControl1.ResumeLayout(false);
			this.tabPage1.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.m_duplicateGrid)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			try
			{
				Application.Run(new Form1());
			}
			catch (Exception e)
			{
				MessageBox.Show(e.Message);
				Application.Exit();
			}

		}

		private void m_findDuplicatesButton_Click(object sender, System.EventArgs e)
		{
			// Errors are cleared here but not when removing, so messages from several removals
			// keep adding up until the next search.
			m_errors.Clear();
			ListDuplicates();
		}


		private void ListDuplicates()
		{
			// Adjust the width of column
			m_duplicateGrid.PreferredColumnWidth = 100;

			// Clear the list of duplicate records
			m_duplicateRecords.Clear();

			// Show that we are busy
			Cursor current = Cursor.Current;
			Cursor.Current = Cursors.WaitCursor;

			// Determine the table to query
			string sTable = (string)m_tables.SelectedItem;
			ArrayList columns = new ArrayList();
			string fromClause = "["+ sTable + "]";

			switch (sTable)
			{
				case "Appointments":
					columns.Add(new Column("Name", Type.GetType("System.String")));
					columns.Add(new Column("Start", Type.GetType("System.DateTime"))); 
					columns.Add(new Column("Folder", Type.GetType("System.Int32")));
					columns.Add(new Column("Duration", Type.GetType("System.Int32")));
				break;
				case "Tasks":
					columns.Add(new Column("Name", Type.GetType("System.String")));
					columns.Add(new Column("Start", Type.GetType("System.DateTime"))); 
					columns.Add(new Column("Deadline", Type.GetType("System.DateTime"))); 
					columns.Add(new Column("Completed", Type.GetType("System.DateTime"))); 
					columns.Add(new Column("Status", Type.GetType("System.Int32")));
					columns.Add(new Column("PercentageComplete", Type.GetType("System.Int32")));
					columns.Add(new Column("Priority", Type.GetType("System.Int32")));
					columns.Add(new Column("Folder", Type.GetType("System.Int32")));
				break;
				case "NoteItems":
					columns.Add(new Column("Name", Type.GetType("System.String")));
					columns.Add(new Column("Folder", Type.GetType("System.Int32")));
					columns.Add(new Column("Color", Type.GetType("System.Int32")));
					columns.Add(new Column("Categories", Type.GetType("System.String"))); 
					columns.Add(new Column("Text", Type.GetType("System.String"))); 
					// Because of the inner join, only note items that have a Notes row are
					// checked. The Text column comes from the joined table.
					fromClause += " INNER JOIN [Notes] ON ([NoteItems].[ID]=[Notes].[OwnerID]) WHERE [Notes].[OwnerTable]='NoteItems' ";
				break;
				case "Contacts":
					columns.Add(new Column("Company", Type.GetType("System.String")));
					columns.Add(new Column("FileAs", Type.GetType("System.String"))); 
					columns.Add(new Column("Title", Type.GetType("System.String"))); 
					columns.Add(new Column("FirstName", Type.GetType("System.String"))); 
					columns.Add(new Column("MiddleName", Type.GetType("System.String")));
					columns.Add(new Column("LastName", Type.GetType("System.String")));
					columns.Add(new Column("JobTitle", Type.GetType("System.String")));
					columns.Add(new Column("Folder", Type.GetType("System.Int32")));
					columns.Add(new Column("Address1", Type.GetType("System.String")));
					columns.Add(new Column("Address2", Type.GetType("System.String")));
					columns.Add(new Column("Address3", Type.GetType("System.String")));
					columns.Add(new Column("Address4", Type.GetType("System.String")));
					columns.Add(new Column("Town", Type.GetType("System.String")));
					columns.Add(new Column("County", Type.GetType("System.String")));
					columns.Add(new Column("Country", Type.GetType("System.String")));
					columns.Add(new Column("Postcode", Type.GetType("System.String")));
					// The OR IS NULL test keeps contacts that have no address row. A contact with
					// several addresses gives several rows with the same ID.
					fromClause += " LEFT JOIN [Addresses] ON ([Contacts].[ID]=[Addresses].[OwnerID]) WHERE [Addresses].[OwnerTable]='Contacts' OR [Addresses].[OwnerTable] IS NULL";
				break;
				case "MailMessages":
					columns.Add(new Column("MessageID", Type.GetType("System.String")));
					columns.Add(new Column("Folder", Type.GetType("System.Int32")));
					columns.Add(new Column("Name", Type.GetType("System.String")));
					columns.Add(new Column("Sender", Type.GetType("System.String")));
					columns.Add(new Column("Size", Type.GetType("System.Int32")));
				break;
			}

			// Retrieve duplicates
			m_duplicateGrid.SetDataBinding(CheckTable(sTable, fromClause, columns), "");

			// Check to see if there were any duplicates
			DataView dv = (DataView)m_duplicateGrid.DataSource;
			if (dv.Count == 0)
				MessageBox.Show("No duplicates found");

			// Return to the original mouse cursor
			Cursor.Current = current;
		}

		/// <summary>
		/// Loads every row of the query into Record objects, keeping the values of the chosen
		/// columns in order. The result must contain an ID column and every column name listed.
		/// </summary>
		private ArrayList LoadRecords(string sTableName, string sTableSelect, ArrayList columns)
		{
			// Load all the records from the given table
			// (in the order of NAME and FOLDER to make the FindDuplicates process faster)
			string strSQL = "SELECT * FROM " + sTableSelect + " ORDER BY [" + sTableName + "].[Name],[" + sTableName + "].[Folder]";

			OdbcCommand cmd = new OdbcCommand(strSQL, m_connection);
			OdbcDataAdapter adapter = new OdbcDataAdapter(cmd);
			DataSet ds = new DataSet();
			adapter.Fill(ds, sTableName);
			DataTable table = ds.Tables[sTableName];

			// Copy the data into the array list
			int count = table.Rows.Count;
			ArrayList recordsArray = new ArrayList();
			for (int i = 0; i < count; i++) 
			{
				Record rec = new Record();
				DataRow dr = table.Rows[i];
				rec.ID = (int)dr["ID"];
				rec.Table = sTableName;
				foreach (Column col in columns)
				{
					rec.ColumnValues.Add(dr[col.Name]);
				}
				recordsArray.Add(rec);
			}

			return recordsArray;
		}


		/// <summary>
		/// Output columns are Type, ID, then the compared columns in the same order as
		/// ColumnValues, matching the layout built in CheckTable.
		/// </summary>
		private void AddRecordToTable(DataTable dt, Record rec, bool bDuplicate)
		{
			int count = rec.ColumnValues.Count;

			// Write the given record to the output table
			DataRow dr = dt.NewRow();
			dr[0] = bDuplicate ? "Duplicate" : "Original";
			dr[1] = rec.ID;
			for (int j=0; j<count; j++)
			{
				dr[j+2] = rec.ColumnValues[j];
			}
			dt.Rows.Add(dr);
		}


		/// <summary>
		/// Returns a DataView of every duplicate group: the original row first, then each of its
		/// duplicates. Matching records are also added to m_duplicateRecords for deletion.
		/// </summary>
		private ICollection CheckTable(string sTableName, string sTableSelect, ArrayList columns)
		{
			// Create the output table
			DataTable postDT = new DataTable();
			postDT.Columns.Add(new DataColumn("Type", Type.GetType("System.String")));
			postDT.Columns.Add(new DataColumn("ID", Type.GetType("System.Int32")));
			foreach (Column col in columns)
			{
				postDT.Columns.Add(new DataColumn(col.Name, col.DataType));
			}

			// Load the records
			ArrayList recordsArray = LoadRecords(sTableName, sTableSelect, columns);

			// Setup the progress bar range
			m_progressBar.Visible = true;
			m_progressBar.Minimum = 0;
			m_progressBar.Maximum = recordsArray.Count;
			m_progressBar.Value = 0;

			// Iterate through all the records
			int nProgressCount = 0;
			// This is an O(n²) comparison. A record already marked Duplicate is never used as an
			// original, so each group is listed once, under its first member in load order.
			foreach (Record recCompare in recordsArray)
			{
				bool bOriginalCopied = false;
				
				// Look for duplicates (if this isn't already a duplicate record)
				if (!recCompare.Duplicate)
				{
					foreach (Record recToCheck in recordsArray)
					{
						// Are the IDs different?
						if (recCompare.ID != recToCheck.ID)
						{
							// Helper vars
							int count = recCompare.ColumnValues.Count;
							bool bAllEqual = true;

							// Go through all the properties as listed in 'columns'
							for (int i=0; i<count; i++)
							{
								// Are they the same?
								bool bEqual = recCompare.ColumnValues[i].Equals(recToCheck.ColumnValues[i]);
								if (!bEqual)
								{
									// Not a duplicate
									bAllEqual = false;
									break;
								}
							}

							// Mark recToCheck as a duplicate
							if(bAllEqual)
							{
								// Mark every row of this ID (a contact with several addresses has
								// several), so that none of them is later used as an original
								foreach (Record rec in recordsArray)
								{
									if (rec.ID == recToCheck.ID)
										rec.Duplicate = true;
								}
								// The ID pair is added to a hidden list that is never cleared, so
								// it keeps growing across searches.
								m_duplicatesList.Items.Add("ID " + recCompare.ID.ToString() + " and " + recToCheck.ID.ToString() + " match");

								// Save the original (if we didn't already)
								if (!bOriginalCopied)
								{
									AddRecordToTable(postDT, recCompare, false);
									bOriginalCopied = true;
								}

								// Save the duplicate
								AddRecordToTable(postDT, recToCheck, true);

								// Update the array list
								m_duplicateRecords.Add(recToCheck);
							}
						}
					}
				}

				// Update the progress bar
				m_progressBar.Value = nProgressCount++;
			}

			// Hide the progress bar
			m_progressBar.Visible = false;

			// Return a view of the results
			DataView viewPost = new DataView(postDT);
			return viewPost;
		}




		// Update the database
		public bool UpdateDatabase(string sSQL)
		{
			bool bStatus = false;

			// Open the database
			OdbcConnection asConnection = new OdbcConnection("DSN=" + m_sDSN);
			asConnection.Open();

			try
			{
				// Insert into table
				OdbcCommand ins1 = new OdbcCommand(sSQL, asConnection);
				ins1.ExecuteNonQuery();
				bStatus = true;
			}
			finally
			{
				// Close the database connection
				asConnection.Close();
			}

			// Did we run the update query
			return bStatus;
		}

		private bool ExecuteSQL(string sSQL, OdbcTransaction trans)
		{
			bool bOK = true;
			try
			{
				// Prepare the command object
				OdbcCommand deleteCmd = new OdbcCommand(sSQL, m_connection);
				deleteCmd.Transaction = trans;

				// Perform the delete!
				deleteCmd.ExecuteNonQuery();
			}
			catch (OdbcException e)
			{
				string sError = e.Message;
				sError = sError.ToLower();
				bOK = false;

				// Native error -3071 is rethrown so that DeleteRecords reports the batch as too
				// complex and tries again with a smaller one. Every other ODBC error is just
				// logged and returns false.
				if (e.Errors[0].NativeError.Equals(-3071)) // Table is locked or otherwise in use
				{
					throw new Exception("complex");
				}
				
				// Copy the error message into the error array list
				m_errors.Add(sError);
			}

			return bOK;
		}

		/// <summary>
		/// Empties recs in batches, each batch in its own transaction on m_connection. It returns
		/// false if any batch failed for a reason other than being too complex.
		/// </summary>
		private bool DeleteRecords(ArrayList recs)
		{
			bool bOK = true;

			// Limit 500 command because of a bug in Microsoft Access driver
			int maxSimultanuousUpdates = 500;
			int Min = maxSimultanuousUpdates;
			bool tooComplex;

			// Work in while loop because we only do a limited number at a time
			while (Min > 0)
			{
				// Determine minimum
				Min = Math.Min(maxSimultanuousUpdates, recs.Count);
				if (Min > 0)
				{
					// Start the transaction
					OdbcTransaction trans = m_connection.BeginTransaction();
					if (!DeleteRecords(trans, recs, Min, out tooComplex))
					{
						// Rollback the transaction
						trans.Rollback();
						if (tooComplex == true)
						{
							// Halving the batch size and looping again retries the same leading
							// records, as a batch that is too complex leaves its records in the
							// list. If the size reaches zero, the loop ends and the rest stay in
							// the list.
							maxSimultanuousUpdates = maxSimultanuousUpdates/2;
						}
						else
						{
							bOK = false;
						}
					}
					else
					{
						// Commit the transaction
						trans.Commit();
					}
				}
			}

			// Return pass or fail
			return bOK;
		}

		private bool UpdateLastModifiedTimeOnAllFolders(OdbcTransaction trans)
		{
			// Tell all users to refresh from the server (as items are removed from the table)
			string sSQL = "UPDATE [Folders] Set [LastItemUpdate]=Now()";

			// Execute the SQL
			return ExecuteSQL(sSQL, trans);
		}

		/// <summary>
		/// Builds one DELETE for the first iCount records and deletes linked rows for Contacts,
		/// Appointments and NoteItems. It returns false with rbTooComplex set when the table is
		/// locked or any exception occurs, and the caller then rolls back.
		/// </summary>
		private bool DeleteRecords(OdbcTransaction trans, ArrayList recs, int iCount, out bool rbTooComplex)
		{
			// recs must not be empty, and every record in it is taken to come from the same table
			// as the first one.
			string sTableName = ((Record)recs[0]).Table;
			bool bOK = false;
			string sDelete = "";
			string sOwnerDelete = "";
			rbTooComplex = false;

			// Don't remove the records manually! (to avoid enumeration collection errors)
			ArrayList recsToRemove = new ArrayList();
			
			for(int i = 0; i < iCount; i++)
			{
				Record rec = (Record)recs[i];
				if (sDelete.Length > 0)
				{
					sDelete += " OR ";
					sOwnerDelete += " OR ";
				}
				// With IDs 7 and 9 this gives "[ID]=7 OR [ID]=9" and "[OwnerID]=7 OR [OwnerID]=9",
				// so the batch size sets how long the WHERE clause gets.
				sDelete += "[ID]=" + rec.ID.ToString();
				sOwnerDelete += "[OwnerID]=" + rec.ID.ToString();
				recsToRemove.Add(rec);
			}

			try
			{
				// Should we remove all owner data too?
				string sSQL = "DELETE FROM " + sTableName + " WHERE " + sDelete;
				bOK = ExecuteSQL(sSQL, trans);
				if (sTableName == "Contacts" && bOK != false)
				{
					// If this is a contact, then we need to delete adress details too
					sSQL = "DELETE FROM [Addresses] WHERE [OwnerTable]='Contacts' AND " + sOwnerDelete;
					// Each linked-table delete still runs after one has failed, but bOK stays false
					// then, so the transaction is rolled back.
					bOK = ExecuteSQL(sSQL, trans);

					// Delete email details too
					sSQL = "DELETE FROM [EmailAddresses] WHERE [OwnerTable]='Contacts' AND " + sOwnerDelete;
					bOK = ExecuteSQL(sSQL, trans) && bOK;

					// Delete phonenumber details too
					sSQL = "DELETE FROM [PhoneNumbers] WHERE [OwnerTable]='Contacts' AND " + sOwnerDelete;
					bOK = ExecuteSQL(sSQL, trans) && bOK;

					// Delete contact notes too
					sSQL = "DELETE FROM [Notes] WHERE [OwnerTable]='Contacts' AND " + sOwnerDelete;	
					bOK = ExecuteSQL(sSQL, trans) && bOK;						
				}
				else if (sTableName == "Appointments" && bOK != false)
				{
					// Delete appointment notes too
					sSQL = "DELETE FROM [Notes] WHERE [OwnerTable]='Appointments' AND " + sOwnerDelete;
					bOK = ExecuteSQL(sSQL, trans);
				}
				else if (sTableName == "NoteItems")
				{
					if (bOK == true)
					{
						// Note item
						sSQL = "DELETE FROM [Notes] WHERE [OwnerTable]='NoteItems' AND " + sOwnerDelete;
						bOK = ExecuteSQL(sSQL, trans);
					}
				}

				// Tell all clients about the change!
				if (bOK == true)
				{
					// The result is ignored here, so a failed folder update still leads to a
					// commit.
					UpdateLastModifiedTimeOnAllFolders(trans);
				}

				// Clear the record array
				foreach (Record rec in recsToRemove)
				{
					recs.Remove(rec);
				}
			}
			catch (Exception)
			{
				rbTooComplex = true;
				bOK = false;
			}

			return bOK;
		}

		private void ListErrors()
		{
			// Create a table which only contains the errors
			DataTable errorTable = new DataTable();
			errorTable.Columns.Add("Errors");

			// Adjust the width of column
			m_duplicateGrid.PreferredColumnWidth = 300;

			// Copy the list to a datatable
			foreach (string sErr in m_errors)
			{
				DataRow dr = errorTable.NewRow();
				dr[0] = sErr;
				errorTable.Rows.Add(dr);
			}

			// Show in list
			if(errorTable.Rows.Count > 0)
				m_duplicateGrid.SetDataBinding(errorTable, "");

		}

		private void m_removeDuplicatesButton_Click(object sender, System.EventArgs e)
		{
			int count = 0;
			DialogResult iRetVal = MessageBox.Show("WARNING: All records marked as Duplicate will be deleted. Do you want to continue?", "Delete Duplicates", System.Windows.Forms.MessageBoxButtons.YesNo);
			if (iRetVal == DialogResult.Yes)
			{
				// The count is taken before deleting, so the message reports records attempted,
				// including any in failed batches.
				count = m_duplicateRecords.Count;
				DeleteRecords(m_duplicateRecords);
				MessageBox.Show(count.ToString() + " record(s) deleted");
			}

			// Ask to see errors
			if (m_errors.Count > 0)
			{
				iRetVal = MessageBox.Show("There were errors. Would you like to show them?", "Errors", System.Windows.Forms.MessageBoxButtons.YesNo);
				if (iRetVal == DialogResult.Yes)
				{
					ListErrors();
				}
			}
			else
			{
				// Clears the grid, because its rows refer to records that may no longer exist.
				m_duplicateGrid.SetDataBinding(new DataTable(), "");
			}
		}
	}

	public class DataGridColoredTextBoxColumn : System.Windows.Forms.DataGridTextBoxColumn
	{

		protected override void Paint(System.Drawing.Graphics g, Rectangle bounds, System.Windows.Forms.CurrencyManager source, int rowNum, System.Drawing.Brush backBrush, System.Drawing.Brush foreBrush, bool alignToRight)
		{
			// get the value from the datagrid
			object val = GetColumnValueAtRow(source, 0);
		}
	}
}
