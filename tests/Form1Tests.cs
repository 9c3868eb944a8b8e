/*
 * Tests Form1's duplicate finding and removal against the ODBC data source WorkgroupShare,
 * reaching the form's private fields and methods through reflection. The constructor reads every
 * Folders.LastItemUpdate value. Dispose deletes rows whose ID or OwnerID is at or above Base and
 * then restores those folder values, so each test must insert its rows in that range. Item and Sql
 * build the rows. Find selects a table in the form's combo box and runs ListDuplicates, and Remove
 * follows that with DeleteRecords and ListErrors. AssertListed and Rows then check the grid, the
 * duplicate list and the rows that are left.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.Odbc;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace DupRemove.Tests
{
	/// <summary>
	/// Runs the jobs through Form1 against the database stand-in of stubs/. Each test makes its
	/// rows with IDs from Base up, and Dispose deletes them and puts Folders back as it was.
	/// </summary>
	public class Form1Tests : IDisposable
	{
		/// <summary>
		/// 900000 leaves room above it for the 502 Tasks rows that RemoveDeletesMoreThanOneBatch
		/// inserts.
		/// </summary>
		private const int Base = 900000;
		private static readonly string[] m_sTables = { "Appointments", "Contacts", "Tasks", "NoteItems", "MailMessages" };
		private static readonly string[] m_sLinkedTables = { "Notes", "Addresses", "EmailAddresses", "PhoneNumbers" };
		/// <summary>
		/// This connection handles setup and checks and is separate from the form's own
		/// m_connection, so a test's reads never join the form's transactions.
		/// </summary>
		private OdbcConnection m_db = new OdbcConnection("DSN=WorkgroupShare");
		/// <summary>
		/// Holds each folder's LastItemUpdate in read order so that Dispose can reinsert them after
		/// tests add folders or change the values.
		/// </summary>
		private ArrayList m_folders = new ArrayList();
		private Form1 m_form;

		public Form1Tests()
		{
			m_db.Open();
			using (OdbcDataReader reader = new OdbcCommand("SELECT LastItemUpdate FROM Folders", m_db).ExecuteReader())
			{
				while (reader.Read())
					m_folders.Add(reader[0]);
			}
		}

		public void Dispose()
		{
			if (m_form != null)
				m_form.Dispose();
			// The trigger is dropped first, because otherwise it would also refuse the cleanup
			// deletes on Notes or Addresses below.
			Sql("DROP TRIGGER IF EXISTS FailDelete");
			foreach (string sTable in m_sTables)
				Sql("DELETE FROM " + sTable + " WHERE ID >= ?", Base);
			foreach (string sTable in m_sLinkedTables)
				Sql("DELETE FROM " + sTable + " WHERE OwnerID >= ?", Base);
			// Folders is emptied and refilled rather than updated, because tests both add folder
			// rows and null their values.
			Sql("DELETE FROM Folders");
			foreach (object folder in m_folders)
				Sql("INSERT INTO Folders VALUES (?)", folder);
			m_db.Close();
		}

		private int Sql(string sSQL, params object[] values)
		{
			OdbcCommand cmd = new OdbcCommand(sSQL, m_db);
			foreach (object value in values)
				cmd.Parameters.AddWithValue("?", value);
			// A SELECT returns its single value, such as a COUNT(*), and any other statement
			// returns its affected row count; Convert.ToInt32 turns either into an int.
			return Convert.ToInt32(sSQL.StartsWith("SELECT") ? cmd.ExecuteScalar() : cmd.ExecuteNonQuery());
		}

		// Rows in the record table and each linked table still there for this ID
		private int[] Rows(string sTable, int nID)
		{
			// The first element counts the record row and the rest follow Linked's order, so for
			// Contacts this gives five counts, all 1 for a complete item.
			return Linked(sTable).Select(sLinked => Sql("SELECT COUNT(*) FROM " + sLinked + " WHERE OwnerID = ?", nID))
				.Prepend(Sql("SELECT COUNT(*) FROM " + sTable + " WHERE ID = ?", nID)).ToArray();
		}

		// The linked tables whose rows Remove deletes with a record of this table
		private static string[] Linked(string sTable)
		{
			// Contacts link to all four linked tables, Appointments and NoteItems link only to
			// Notes, and Tasks and MailMessages link to none.
			return sTable == "Contacts" ? m_sLinkedTables : sTable == "Appointments" || sTable == "NoteItems" ? new[] { "Notes" } : new string[0];
		}

		private void Item(string sTable, int nID, int nFolder, params string[] linked)
		{
			// Every row gets the Name "Same", so rows in one folder compare equal unless a test
			// sets another column.
			Sql("INSERT INTO " + sTable + " (ID, Name, Folder) VALUES (?, ?, ?)", nID, "Same", nFolder);
			foreach (string sLinked in linked)
				Sql("INSERT INTO " + sLinked + " (OwnerID, OwnerTable) VALUES (?, ?)", nID, sTable);
		}

		private T Get<T>(string sField)
		{
			return (T)typeof(Form1).GetField(sField, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m_form);
		}

		private void Call(string sMethod, params object[] args)
		{
			// The overload is chosen from the runtime types of args, so an ArrayList argument
			// finds DeleteRecords(ArrayList), and no arguments finds the parameterless method.
			typeof(Form1).GetMethod(sMethod, BindingFlags.NonPublic | BindingFlags.Instance, null, args.Select(a => a.GetType()).ToArray(), null).Invoke(m_form, args);
		}

		private void Find(string sTable)
		{
			// The form is created once per test and reused on a second Find, so both searches
			// share one form and connection.
			if (m_form == null)
				m_form = new Form1();
			Get<ComboBox>("m_tables").SelectedItem = sTable;
			Call("ListDuplicates");
		}

		// What m_removeDuplicatesButton_Click does after Yes, but for its message boxes. Rows
		// that are equal in the ORDER BY columns load in any order, so it returns the duplicates.
		private int[] Remove(string sTable)
		{
			Find(sTable);
			ArrayList duplicates = Get<ArrayList>("m_duplicateRecords");
			// The IDs are read before DeleteRecords runs so the caller learns which records were
			// picked as duplicates.
			int[] ids = duplicates.Cast<Record>().Select(r => r.ID).ToArray();
			Call("DeleteRecords", duplicates);
			Call("ListErrors");
			return ids;
		}

		private void AssertListed(string[] types, params int[] ids)
		{
			DataRowView[] rows = ((DataView)Get<DataGrid>("m_duplicateGrid").DataSource).Cast<DataRowView>().ToArray();
			// Types are compared in grid order, while IDs are sorted first because equal rows may
			// load in either order.
			Assert.Equal(types, rows.Select(r => (string)r["Type"]));
			Assert.Equal(ids, rows.Select(r => (int)r["ID"]).OrderBy(n => n));
			// The grid's Duplicate rows must match m_duplicateRecords, in the same order.
			Assert.Equal(rows.Where(r => (string)r["Type"] == "Duplicate").Select(r => (int)r["ID"]),
				Get<ArrayList>("m_duplicateRecords").Cast<Record>().Select(r => r.ID));
		}

		[Fact]
		public void StartConnectsThroughTheSecondDsnOrFails()
		{
			m_form = new Form1();
			Assert.Equal("WorkgroupShare", Get<string>("m_sDSN"));
			Assert.Equal(ConnectionState.Open, Get<OdbcConnection>("m_connection").State);

			// unixODBC keeps the ini path it read first, so the failing start runs in a process of
			// its own
			ProcessStartInfo start = new ProcessStartInfo("csharp", "-r:" + typeof(Form1).Assembly.Location + " -e 'try { new DupRemove.Form1(); } catch (Exception e) { Console.Write(e.Message); }'");
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			// ODBCINI set to /dev/null gives the child no DSN definitions, so the Form1
			// constructor fails and the child prints the message to standard output.
			start.EnvironmentVariables["ODBCINI"] = "/dev/null";
			using (Process child = Process.Start(start))
			{
				Assert.StartsWith("Failed to open the database!", child.StandardOutput.ReadToEnd());
			}
		}

		[Theory]
		[InlineData("Appointments")]
		[InlineData("Contacts")]
		[InlineData("Tasks")]
		[InlineData("NoteItems")]
		[InlineData("MailMessages")]
		public void FindListsTheOriginalThenItsDuplicates(string sTable)
		{
			Item(sTable, Base, 1, Linked(sTable));
			Item(sTable, Base + 1, 1, Linked(sTable));
			Find(sTable);
			AssertListed(new[] { "Original", "Duplicate" }, Base, Base + 1);
		}

		[Fact]
		public void FindListsEqualRowsOnceAndNoRowThatDiffersInOneColumn()
		{
			for (int i = 0; i < 4; i++)
				Sql("INSERT INTO Appointments (ID, Name, Folder, Start, Duration) VALUES (?, ?, ?, ?, ?)", Base + i, "Same", 1, new DateTime(2026, 1, 1), i < 3 ? 60 : 30);
			Find("Appointments");
			AssertListed(new[] { "Original", "Duplicate", "Duplicate" }, Base, Base + 1, Base + 2);
		}

		[Fact]
		public void FindSkipsNoteItemsWithoutNotesAndComparesContactsWithoutAddress()
		{
			Item("NoteItems", Base, 1, "Notes");
			Item("NoteItems", Base + 1, 1, "Notes");
			// Base+2 and Base+3 have no Notes rows, so only Base and Base+1 are expected in the
			// list.
			Item("NoteItems", Base + 2, 1);
			Item("NoteItems", Base + 3, 1);
			Find("NoteItems");
			AssertListed(new[] { "Original", "Duplicate" }, Base, Base + 1);

			Item("Contacts", Base + 4, 1, "Addresses");
			Item("Contacts", Base + 5, 1, "Addresses");
			// Contacts without addresses in folder 2 still pair up, giving a second Original and
			// Duplicate.
			Item("Contacts", Base + 6, 2);
			Item("Contacts", Base + 7, 2);
			Find("Contacts");
			AssertListed(new[] { "Original", "Duplicate", "Original", "Duplicate" }, Base + 4, Base + 5, Base + 6, Base + 7);
		}

		[Theory]
		[InlineData("Appointments")]
		[InlineData("Contacts")]
		[InlineData("NoteItems")]
		public void RemoveDeletesTheDuplicatesWithTheirLinkedRows(string sTable)
		{
			// The final check expects this NULL folder value to be set by the time Remove returns.
			Sql("INSERT INTO Folders VALUES (?)", DBNull.Value);
			Item(sTable, Base, 1, Linked(sTable));
			Item(sTable, Base + 1, 1, Linked(sTable));
			int nDuplicate = Assert.Single(Remove(sTable));
			Assert.Empty(Get<ArrayList>("m_errors"));
			// 2*Base+1-nDuplicate picks the other row: if Base+1 was removed it gives Base, and if
			// Base was removed it gives Base+1.
			Assert.All(Rows(sTable, 2 * Base + 1 - nDuplicate), n => Assert.Equal(1, n));
			Assert.All(Rows(sTable, nDuplicate), n => Assert.Equal(0, n));
			Assert.Equal(0, Sql("SELECT COUNT(*) FROM Folders WHERE LastItemUpdate IS NULL"));
		}

		[Fact]
		public void RemoveKeepsOneOfTwoContactsWhoseAddressRowsLoadInterleaved()
		{
			Item("Contacts", Base, 1);
			Item("Contacts", Base + 1, 1);
			// The join returns the rows in this order: Base x, Base+1 y, Base+1 x, Base y
			for (int i = 0; i < 4; i++)
				Sql("INSERT INTO Addresses (OwnerID, OwnerTable, Address1) VALUES (?, ?, ?)", Base + (i == 1 || i == 2 ? 1 : 0), "Contacts", i % 2 == 0 ? "x" : "y");
			Remove("Contacts");
			Assert.Equal(1, Sql("SELECT COUNT(*) FROM Contacts WHERE ID >= ?", Base));
		}

		[Fact]
		public void RemoveDeletesMoreThanOneBatch()
		{
			// With 502 equal tasks, one stays as the original and 501 are deleted, which is more
			// than one batch.
			for (int i = 0; i < 502; i++)
				Item("Tasks", Base + i, 1);
			Remove("Tasks");
			Assert.Equal(1, Sql("SELECT COUNT(*) FROM Tasks WHERE ID >= ?", Base));
		}

		[Theory]
		[InlineData("Appointments", "Notes")]
		[InlineData("Contacts", "Addresses")]
		public void RemoveRollsBackABatchWhoseDeleteFailsAndListsTheError(string sTable, string sFailingTable)
		{
			Item(sTable, Base, 1, Linked(sTable));
			Item(sTable, Base + 1, 1, Linked(sTable));
			// SIGNAL makes every delete on that table fail, so the record's delete and its linked
			// deletes must all roll back.
			Sql("CREATE TRIGGER FailDelete BEFORE DELETE ON " + sFailingTable + " FOR EACH ROW SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'Delete refused'");
			Remove(sTable);
			Assert.All(Rows(sTable, Base).Concat(Rows(sTable, Base + 1)), n => Assert.Equal(1, n));
			string sError = (string)Assert.Single(Get<ArrayList>("m_errors"));
			Assert.Contains("delete refused", sError);
			// After ListErrors the grid shows a DataTable whose first cell holds the error text.
			Assert.Equal(sError, ((DataTable)Get<DataGrid>("m_duplicateGrid").DataSource).Rows[0][0]);
		}

		[Fact]
		public void UpdateDatabaseRunsAStatementOnItsOwnConnection()
		{
			// A dated folder row gives the NULL update a value to change.
			Sql("INSERT INTO Folders VALUES (?)", new DateTime(2000, 1, 1));
			m_form = new Form1();
			// A command on m_connection would now have to join this transaction
			Get<OdbcConnection>("m_connection").BeginTransaction();
			Assert.True(m_form.UpdateDatabase("UPDATE [Folders] SET [LastItemUpdate]=NULL"));
			Assert.Equal(0, Sql("SELECT COUNT(*) FROM Folders WHERE LastItemUpdate IS NOT NULL"));
			// A failing statement surfaces as an OdbcException rather than a false return.
			Assert.Throws<OdbcException>(() => m_form.UpdateDatabase("DELETE FROM [NoSuchTable]"));
		}
	}
}
