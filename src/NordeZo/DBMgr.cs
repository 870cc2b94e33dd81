using System;
using System.Threading.Tasks;
using SQLite;
using PhoneDirect3DXamlAppComponent;
using Windows.Storage;
using System.IO;
using System.Collections.Generic;
using Windows.ApplicationModel.Resources.Core;
using Windows.Storage.Search;
using Windows.ApplicationModel;
using PhoneUIDispatcher;
using System.Resources;
namespace NordeZo
{
	/// <summary>
	/// Row holding the sql column read from sqlite_master.
	/// </summary>
	internal class QueryClass
	{
		public string sql{
			get;
			set;
		}
	}
   public sealed class DBMgr
	{
		private static DBMgr mInstance;
		private string ralvoriaTxtPath;
		private int updateFail;

		/** The table name. */
		static String tableName = "";
		/** The section map. */
		static IDictionary<String, IDictionary<String,String>> sectionMap = new Dictionary<String, IDictionary<String,String>>();
		/** The value map. */
		static IDictionary<String,String> valueMap = new Dictionary<String,String>();


		/// <summary>
		/// Gets the DBM gr instance.
		/// DBMgr method to get an instance.
		/// </summary>
		/// <returns>The DBM gr instance.</returns>
		public static DBMgr getDBMgrInstance()
		{
			return mInstance;
		}
			

		/// <summary>
		/// DBMgr constructor that will check for the version.txt file in the work directory.  If the file does not exist, method will create the directory.
		/// </summary>
		/// <param name="workDirectory">The work directory that holds the version.txt file.</param>
		public DBMgr (String workDirectory)
		{
			ralvoriaTxtPath = workDirectory + "\\version.txt";
			if (!RALVORIAFile.Exists(ralvoriaTxtPath)) {
				try {
					RALVORIAFile.mkdirs (workDirectory);
				} catch (Exception ex) {

				}
			}
			mInstance = this;
		}

		SQLiteConnection dbConn = null;

		/// <summary>
		/// Opens the database.
		/// Method sets the SQLiteConnection for the Game Server database.  This connection needs to be opened before DBMgr can insert, update, replace or delete data.
		/// </summary>
		public void open ()
		{
			try {
				dbConn = new SQLiteConnection (GetDbPath ());
			} catch (Exception ex) {
				throw;
			}
		}

		/// <summary>
		/// Closes the database.
		/// Method closes the database connection for the Game Server
		/// </summary>
		public void close ()
		{
			try{
			dbConn.Dispose ();
			dbConn.Close ();
			}catch(Exception ex){

			}
		}

		/// <summary>
		/// Sets the key value, which creates a key value mapping for the database.  Use this method for creating a map for data tables
		/// with only one row of data.  Such data tables would be "config" and "game"
		/// </summary>
		/// <param name="key">Key.</param>
		/// <param name="value">Value.</param>
		public void setKeyValue (String key, String value)
		{
			valueMap.Add (key, value);
		}

		/// <summary>
		/// Gets the value of the key requested. 
		/// </summary>
		/// <returns>The value for key.</returns>
		/// <param name="key">Key.</param>
		public String getValueForKey (String key)
		{
			String gValue = "";
			valueMap.TryGetValue (key, out gValue);
			return gValue;
		}
		/// <summary>
		/// Method that sets a section map for a table, which allows for multiple rows in the table.
		/// </summary>
		/// <param name="key">Table name</param>
		/// <param name="values">A dictionary containing a Map of columns and values for a specific row in the table.  Each row
		/// will have a unique dictionary.</param>
		public void AddKeyValueToSectionMap (String key, IDictionary<String,String> values)
		{

			valueMap = new Dictionary<String,String> (values);
			sectionMap.Add (key, valueMap);

		}

		/// <summary>
		/// Sets the table being created or updated.  This should be the first method called before setting key or section values.
		/// </summary>
		/// <param name="table">Name of database table</param>
		public void setTableName (String table)
		{
			tableName = table;
		}
		/// <summary>
		/// Clears the value map.
		/// </summary>
		public void ClearValueMap(){
			valueMap.Clear ();
		}
		/// <summary>
		/// Clears the section map.
		/// </summary>
		public void ClearSectionMap(){
			sectionMap.Clear ();
		}
		/// <summary>
		/// Updates the database.
		/// If the table name == "sql_queries", method will call ExecuteCommandWithMap, which runs commands saved in the dictionary.
		/// Else,
		/// 	If method InsertWithMap returns false, method UpdateWithMap is called.  The insert might fail to to a duplicate column, data type, or something similar.
		/// 	If UpdateWithMap fails, it is possible a new column was added to the database.  updateFail is incremented so Game Server knows there was a failure.
		/// </summary>
		public void UpdateDatabase(){
			if (tableName.Equals ("sql_queries")) {
				ExecuteCommandWithMap (sectionMap);
			}else {
				if (!InsertWithMap (tableName, sectionMap)) {
					if (!UpdateWithMap (tableName, sectionMap)) {
						updateFail++;
					}
				}
			}
			ClearSectionMap ();
		}
		/// <summary>
		/// Executes the command within the section map.
		/// </summary>
		/// <param name="commandMap">Command map.  Each key has a value, which should be the SQL command to run.</param>
		public void ExecuteCommandWithMap(IDictionary<String, IDictionary<String,String>> commandMap)
		{
			foreach (var item in sectionMap) {
				IDictionary<String, String> innerItem = item.Value;
				foreach (var _value in innerItem) {
					try{
						dbConn.Execute (_value.Value);
					}catch(Exception ex){

					}
				}
			}
		}
		/// <summary>
		/// Inserts the values in the insertMap into the database.
		/// </summary>
		/// <returns><c>true</c>, if with map was inserted, <c>false</c> otherwise.</returns>
		/// <param name="table">Table to insert into.</param>
		/// <param name="insertMap">Insert map containing columns and values.</param>
		public Boolean InsertWithMap (String table, IDictionary<String, IDictionary<String,String>> insertMap)
		{
			string columns = "";
			string values = "";
			string queryString = "";

			string insertValue;

			foreach (var item in sectionMap) {
				IDictionary<String, String> innerItem = item.Value;
				foreach (var _value in innerItem) {
					insertValue = _value.Value;
					if (insertValue.Contains ("\'")) {
						insertValue = ReplaceApostrophe (insertValue);
					}
					columns = columns + string.Format (" {0}, ", _value.Key);
					values = values + string.Format (" \'{0}\', ", insertValue);
				}

			}
			try {
				columns = RemoveComma (columns);
				values = RemoveComma (values);
				queryString = string.Format ("INSERT INTO {0} ({1}) VALUES ({2});", tableName, columns, values);
				dbConn.Execute (queryString);
			} catch (Exception ex) {
				return false;
			}
			return true;
		}

		/// <summary>
		/// Updates database table with the corresponding map.
		/// </summary>
		/// <returns><c>true</c>, if with map was updated, <c>false</c> otherwise.</returns>
		/// <param name="table">Table name to be updated.</param>
		/// <param name="updateMap">Update map containing the column names and the values to be updated.</param>
		public Boolean UpdateWithMap (String table, IDictionary<String, IDictionary<String,String>> updateMap)
		{
			string updateString = ""; 
			string sql = "";
			string primaryKey = "";
			string updateValue = "";

			IList<QueryClass> sqlQuery;
			try{
				sqlQuery= dbConn.Query<QueryClass>("SELECT sql FROM sqlite_master WHERE tbl_name = ? AND type = 'table'", table);

				for (int i = 0; i < sqlQuery.Count; i++) {
					QueryClass qClass = sqlQuery[i];
					if (qClass.sql.Contains ("PRIMARY KEY")) {
						string list = qClass.sql.Substring (0, qClass.sql.IndexOf ("PRIMARY KEY"));
						if (list.IndexOf (",") > 0) {
							list = list.Substring (list.LastIndexOf (",") + 1);
						} else {
							list = list.Substring (list.LastIndexOf ("(") + 1);
						}
						list = list.TrimStart ().TrimStart ('\"', '\'');
						if (list.IndexOf ('\"') > 0) {
							list = list.Substring (0, list.IndexOf ('\"'));
						} else {
							list = list.Substring (0, list.IndexOfAny (new char[] { '\'', ' ' }));
						}
						primaryKey = list;
					}
				}
			}catch(Exception ex){
				return false;
			}
			foreach (var item in updateMap) {
				IDictionary<String, String> innerItem = item.Value;
				foreach (var _value in innerItem) {
					if (_value.Key.Equals (primaryKey)) {
						updateValue = _value.Value;
					}
					string queryValue = _value.Value;
					if (queryValue.Contains ("\'")) {
						queryValue = ReplaceApostrophe (queryValue);
					}
					updateString = updateString + string.Format (" {0}='{1}', ", _value.Key, queryValue);
				}
			}
			try {
				updateString = RemoveComma (updateString);
				sql = string.Format ("UPDATE {0} SET {1} WHERE {2}='{3}'", table, updateString, primaryKey, ReplaceApostrophe (updateValue));
				dbConn.Execute (sql);
			} catch (Exception ex) {
				return false;
			}
			return true;
		}
		/// <summary>
		/// Removes the comma.
		/// </summary>
		/// <returns>The comma.</returns>
		/// <param name="str">String.</param>
		string RemoveComma(string str){
			if (str.Length > 0) {
				if (str [str.Length - 2] == ',') {
					str = str.Substring (0, str.Length - 2);
				}
			}
			return str;
		}

		/// <summary>
		/// Replaces the apostrophe.
		/// </summary>
		/// <returns>The apostrophe.</returns>
		/// <param name="data">Data.</param>
		public string ReplaceApostrophe(string data){
			return data.Replace ("'", "''");
		}
		/// <summary>
		/// Gets the level map.
		/// </summary>
		/// <returns>The level map.</returns>
		public IDictionary<String, String> getLevelMap(){
			return valueMap;
		}
		/// <summary>
		/// Gets the db path.
		/// </summary>
		/// <returns>The db path.</returns>
		public String GetDbPath(){
			return ApplicationData.Current.LocalFolder.Path + "\\RALVORIA.db";
		}

		/// <summary>
		/// Copy the specified srcPath in the destPath.
		/// </summary>
		/// <returns>The copy.</returns>
		/// <param name="srcPath">Source path.</param>
		/// <param name="destPath">Destination path.</param>
		public void Copy(string srcPath, string destPath){
			RALVORIAFile.Copy (srcPath, destPath, true);
		}

		/// <summary>
		/// Gets the RALVORIA database path in the local folder.
		/// </summary>
		/// <returns>The GC path.</returns>
		public string GetRALVORIADbPath(){
			return ApplicationData.Current.LocalFolder.Path + "\\RALVORIA.db";
		}

		/// <summary>
		/// This method updates the version.txt file that tells when the database was last updated by Game Server.
		/// </summary>
		/// <param name="timeStamp">Time stamp.</param>
		/// <param name="Version">Version.</param>
		/// <param name="lastModified">Last modified.</param>
		public void UpdateRALVORIAFile(string timeStamp, string Version, string lastModified){
			string verStr = "timeStamp~" + timeStamp +"\n"+ "version~"+ Version +"\n"+ "lastModified~" + lastModified;
			try{
				using (StreamWriter writer = RALVORIAFile.CreateText(ralvoriaTxtPath))
				{
					writer.WriteLine(verStr);
					writer.Flush();
					writer.Dispose();
				}
			}catch(Exception ex){
				
			}
		}

		/// <summary>
		/// Method that determines if a file exists.
		/// </summary>
		/// <returns><c>true</c>, if async was existsed, <c>false</c> otherwise.</returns>
		/// <param name="filePath">File path.</param>
		private static async Task<bool> ExistsAsync(string filePath)
		{
			try{
				await StorageFile.GetFileFromPathAsync(filePath);

				return true;
			} catch (Exception) {

				return false;
			}
		}

		/// <summary>
		/// Method that returns the timestamp of when the RALVORIA gname server content was last updated.
		/// </summary>
		/// <returns>The last modified.</returns>
		public String GetLastModified(){
			String lastModified = "01/01/0001 01:01:01";
			try{
				if (RALVORIAFile.Exists (ralvoriaTxtPath)) {

						using (StreamReader reader = RALVORIAFile.OpenText(ralvoriaTxtPath))
						{
							String line;
							while ((line = reader.ReadLine()) != null)
							{
								if (line.Contains ("lastModified")){
									string[] vers = line.Split('~');
									lastModified = vers[1];
								}
							}
							reader.Dispose();
						}
					
				} else { 
					UpdateRALVORIAFile (lastModified, "1.0.0", lastModified);
				}
			}catch(Exception ex){

			}
			return lastModified;
		}

		/// <summary>
		/// Method that returns how many data failed to be added to the database because the value already existed in the database.
		/// </summary>
		/// <returns>The fail.</returns>
		public int GetFail(){
			return updateFail;
		}
		/// <summary>
		/// Resets the fail.
		/// </summary>
		public void ResetFail(){
			updateFail = 0;
		}
	}
}
