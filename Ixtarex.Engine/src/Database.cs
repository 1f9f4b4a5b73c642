/*
 * Loads a file of named tables through AssetStream, deserializes it as JSON, and provides typed
 * lookups over the rows. GetDatabase keeps one Database per path in a static cache. Setting File
 * unloads the old tables, loads the new file, applies the CRM changes and then raises
 * TablesLoaded. A database reloads itself when the game reports a change to the same file or when
 * the CRM changer signals a change. Table lookups find a column by field name and match rows by
 * converting cells to the query type. They can also interpolate between two neighbouring rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JsonFx.Json;
using System.IO;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
	public class Database {
		public class Table {
			/// <summary>
			/// Column view over Rows: each indexer call builds a new array holding the cell at that
			/// position from every row, in row order.
			/// </summary>
			public struct ColumnsAccessor {
				private object[][] rows;

				internal ColumnsAccessor (object[][] rows) {
					this.rows = rows;
				}

				public object[] this[int index] {
					get {
						return rows.Select(X => X[index]).ToArray();
					}
				}
			}

			/// <summary>
			/// Fields names the columns by position, and each row holds its cells in the same
			/// order, so an index from GetFieldIndex addresses a cell in any row.
			/// </summary>
			public string[]   Fields;
			public object[][] Rows;

			public ColumnsAccessor Columns { get { return new ColumnsAccessor (Rows); } }

			/// <summary>
			/// Each cell goes through ForceConvert, so a cell that cannot be converted becomes
			/// default(T), such as 0 for float, rather than failing.
			/// </summary>
			public T[] GetColumn<T> (int index) {
				return Rows.Select(X => Database.ForceConvert<T>(X[index])).ToArray();
			}


			/// <summary>
			/// Exact, case-sensitive match on the first field with that name; -1 when absent, which
			/// callers turn into a null (or 0) result.
			/// </summary>
			public int GetFieldIndex(string field) {
				return Array.FindIndex(Fields, X => X == field);
			}

			public object[] GetColumnForField(string field) {
				int index = GetFieldIndex(field);
				if(index == -1)
					return null;

				return Columns[index];
			}

			public T[] GetColumnForField<T>(string field) {
				int index = GetFieldIndex(field);
				if(index == -1)
					return null;

				return GetColumn<T>(index);
			}

			/// <summary>
			/// First row whose cell converts to T and equals value; a row whose cell fails
			/// conversion never matches, and null is returned when nothing does.
			/// </summary>
			public object[] GetRowByFieldValue<T>(int fieldIndex, T value) {
				return Rows.FirstOrDefault(X => Database.EqualsAfterConvert(X[fieldIndex], value));
			}

			public object[] GetRowByFieldValue<T>(string field, T value) {
				int index = GetFieldIndex(field);
				if(index == -1)
					return null;

				return GetRowByFieldValue<T>(index, value);
			}

			/// <summary>
			/// The target column is resolved first, so an unknown columnField returns null without
			/// scanning any rows.
			/// </summary>
			public object GetCellByFieldValue<T>(string field, T value, string columnField) {
				int columnIndex = GetFieldIndex(columnField);
				if(columnIndex == -1)
					return null;

				object[] row = GetRowByFieldValue(field, value);
				if(row != null) {
					return row[columnIndex];
				}
				return null;
			}

			/// <summary>
			/// Related to the CRM side
			/// Applies all row changes that were setted by the CRM controller
			/// and stores them into DB table
			/// </summary>
			public void ApplyCRMTableChanges(CRMTableChanger tableChanger) {
				// Field changers naming an unknown field are skipped; each cell change edits only
				// the first row whose IndexField cell equals CellRefValue.
				foreach (var fieldChanger in tableChanger.FieldChangers) {
					int fieldToChangeIndex = GetFieldIndex (fieldChanger.FieldToChange);
					if (fieldToChangeIndex != -1) {
						foreach (var tableCell in fieldChanger.TableCells) {
							object[] row = GetRowByFieldValue (fieldChanger.IndexField, tableCell.CellRefValue);
							if (row != null) {
								// apply changes to cell value object
								// act depending on operator type
								double oldCellDblValue = 0;
								string oldCellStrValue = "";
								JsonValue cellJsonValue = new JsonValue (row [fieldToChangeIndex]);
								// Numeric path runs only when the new value is a double and the
								// current cell reads as a double: old 10 with ADD 5 gives 15, with
								// MUL 1.5 gives 15; SET and any other operator overwrite.
								if (tableCell.CellNewValue is double && cellJsonValue.TryGetValue<double> (out oldCellDblValue, "")) {
									switch (tableCell.Operator) {
									case CRMTableCell.CellValueOperator.ADD:
										row [fieldToChangeIndex] = oldCellDblValue + (double)tableCell.CellNewValue;
										break;
									case CRMTableCell.CellValueOperator.MUL:
										row [fieldToChangeIndex] = oldCellDblValue * (double)tableCell.CellNewValue;
										break;
									case CRMTableCell.CellValueOperator.SET:
									default:
										row [fieldToChangeIndex] = tableCell.CellNewValue;
										break;
									}
								} else if (cellJsonValue.TryGetValue<string> (out oldCellStrValue, "")) {
									if (tableCell.CellNewValue is string || (tableCell.CellNewValue is double && oldCellStrValue.Length == 0)) {
										row [fieldToChangeIndex] = tableCell.CellNewValue;
									}
								}
							}
						}
					}
				}
			}

			/// <summary>
			/// Expects the field's column in ascending order and finds the first value strictly
			/// above value. For column 10, 20, 30 and value 25: rowA is the 20 row, rowB the 30
			/// row, ratio (25-20)/(30-20)=0.5. Below the first value it returns false with the
			/// first row; at or above the last value it returns false with the last row; in both
			/// cases ratio is 0 and rowB is null.
			/// </summary>
			public bool Get2RowsByFieldValue(string field, float value, out object[] rowA, out object[] rowB, out float ratioAB) {
				ratioAB = 0;
				rowA = null;
				rowB = null;

				var values = GetColumnForField<float>(field);
				for(int i = 0; i < values.Length; ++i) {
					float cell = values[i];
					if(cell > value) {
						if(i == 0) {
							// got to an error: value was lower than the first row
							ratioAB = 0;
							rowA = Rows[i];
							return false;
						}
						float cell2 = values[i-1];
						ratioAB = (value - cell2) / (cell - cell2);
						rowA = Rows[i-1];
						rowB = Rows[i];
						return true;
					}
				}
				// got to an error: value was higher than the last row
				ratioAB = 0;
				rowA = Rows[Rows.Length - 1];
				return false;
			}

			/// <summary>
			/// An unknown columnField gives 0. The bool result is ignored: out of range, B is null,
			/// so B_value is 0 and ratio is 0. With the bracketing example above and target cells
			/// 100 and 200, Lerp gets 100, 200 and 0.5.
			/// </summary>
			public float LerpCellByFieldValue(string field, float value, string columnField) {
				int columnIndex = GetFieldIndex(columnField);
				if(columnIndex == -1)
					return 0;

				float ratio;
				object[] A, B;
				Get2RowsByFieldValue(field, value, out A, out B, out ratio);

				float A_value = A != null ? Database.ForceConvert<float>(A[columnIndex]) : 0;
				float B_value = B != null ? Database.ForceConvert<float>(B[columnIndex]) : 0;

				return GameMath.Lerp(A_value, B_value, ratio);
			}
		}

		/// <summary>
		/// IResource types accept only string values, built through ResourceLoader from that
		/// string. For other types, an empty string fails unless the target is string; enums are
		/// parsed by name; anything else goes through Convert.ChangeType with the invariant
		/// culture, so "1.5" reads as 1.5 in any locale. Any exception gives false and leaves
		/// converted unchanged.
		/// </summary>
		public static bool TryConvert(Type T, object value, ref object converted) {
			try {
				if(T.ImplementsInterface(typeof(IResource))) {
					// string loading of the resource
					if(value is string) {
						converted = value == null ? null : ResourceLoader.Instanciate(T, (string)value);
						return true;
					} else {
						return false;
					}
				} else {
					if(value is string && string.IsNullOrEmpty((string)value) && T != typeof(string))
						return false;

					if(T.IsEnum)
						converted = Enum.Parse(T, (string)value);
					else
						converted = Convert.ChangeType(value, T, System.Globalization.CultureInfo.InvariantCulture);
					return true;
				}
			} catch(Exception) {
				return false;
			}
		}


		/// <summary>
		/// converted is boxed into temp first, so a failed conversion hands back the caller's
		/// starting value; ForceConvert starts from default(T).
		/// </summary>
		public static bool TryConvert<T>(object value, ref T converted) {
			object temp = converted;
			bool status = TryConvert(typeof(T), value, ref temp);
			converted = (T)temp;
			return status;
		}

		public static T ForceConvert<T>(object value) {
			T converted = default(T);
			TryConvert<T>(value, ref converted);
			return converted;
		}

		public static object ForceConvert(System.Type T, object value) {
			object converted = null;
			TryConvert(T, value, ref converted);
			return converted;
		}

		/// <summary>
		/// A cell that fails conversion is never equal, even when b is default(T).
		/// </summary>
		private static bool EqualsAfterConvert<T>(object a, T b) {
			T a_t = default(T);
			return TryConvert<T>(a, ref a_t) && EqualityComparer<T>.Default.Equals(a_t, b);
		}

		/// <summary>
		/// Process-wide cache keyed by the exact path string, read and written by GetDatabase and
		/// UnloadDatabase.
		/// </summary>
		private static Dictionary<string, Database> databases = new Dictionary<string, Database>();

		[DoNotSerialize, System.ComponentModel.Browsable(false)]
		public Dictionary<string, Table> Tables { get; private set; }

		public event EventHandler TablesLoaded;

		/// <summary>
		/// Every instance subscribes to both reload sources, so a cached database refreshes itself
		/// when its file or the CRM data changes.
		/// </summary>
		public Database () {
			Tables = new Dictionary<string, Table>();
			GameApplication.Instance.DataChanged += Game_DataChanged;
			CRMGameParameters.DatabaseChanger.OnCRMDatabaseChange += CRM_DataBaseChanged;

		}

		[FileName("Excel Sheet", "*.xls;*.xlsx")]
		public string File {
			get {
				return file;
			}

			// An unchanged value does nothing. Otherwise the old tables are cleared and the new
			// path is stored before the existence check, so after a FileNotFoundException File
			// still reports the missing path.
			set {
				if(file != value) {
					if(!string.IsNullOrEmpty(file))
						Unload();
					file = value;

					if(!string.IsNullOrEmpty(file)) {

						if(!TalrolinStream.Exists(file))
						throw new FileNotFoundException(file);

						Load(file);
					}
				}
			}
		}

		private string file;

		/// <summary>
		/// Related to the CRM side
		/// Applies the game database modifications that were setted by the CRM
		/// </summary>
		private void ApplyCRMTableChanges(CRMDatabaseChanger crmDBChanger) {
			foreach (var tableChanger in crmDBChanger.TableChangers) {
				Table tableToChange;
				if (Tables.TryGetValue (tableChanger.TableName, out tableToChange)) {
					tableToChange.ApplyCRMTableChanges (tableChanger);
				}
			}
		}

		private void Unload() {
			Tables.Clear();
		}

		/// <summary>
		/// Tables is replaced by a new dictionary rather than refilled. CRM changes must run after
		/// deserialization because they edit the new rows. TablesLoaded fires last, with null
		/// arguments.
		/// </summary>
		private void Load(string path) {
			string text = AssetStream.ReadAllText(path, true);
			Tables = JsonReader.Deserialize<Dictionary<string, Table>>(text);

			// apply CRM changes everytime after loading data
			ApplyCRMTableChanges (CRMGameParameters.DatabaseChanger);

			if(TablesLoaded != null) {
				TablesLoaded(this, null);
			}
		}

		/// <summary>
		/// Setting File to empty and back defeats the setter's equality check, forcing an unload
		/// and reload of the same path.
		/// </summary>
		private void Game_DataChanged(object sender, GameApplication.DataChangedEventArgs e) {
			if(e.FilePath != File)
				return;

			File = "";
			File = e.FilePath;
		}

		/// <summary> If updating json database. </summary>
		private void CRM_DataBaseChanged() {
			if(!string.IsNullOrEmpty(file)) {
				Load (file);
			}
		}

		/// <summary>
		/// Returns an reference for a Database, loads it if it isnt loaded
		/// </summary>
		/// <returns>The database.</returns>
		/// <param name="path">Path.</param>
		public static Database GetDatabase(string path) {
			if(path == null)
				return null;
			if(!databases.ContainsKey(path)) {
				Database db = new Database();
				db.File = path;
				databases[path] = db;
			}
			return databases[path];
		}

		/// <summary>
		/// Unloads the data in a database.
		/// </summary>
		/// <param name="db">Db.</param>
		public static void UnloadDatabase(Database db) {
			if(db != null) {
				db.Unload();
				var pair = databases.FirstOrDefault(X => X.Value == db);
				if(pair.Value != null) {
					databases.Remove(pair.Key);
				}
			}
		}


	}
}
