/*
 * Builds a slash-separated folder path for a section record from the section name followed by up
 * to two column values of that record.
 */
using System;
using BPMSoft.Core;
using BPMSoft.Core.Entities;

namespace QUASAREL.Core
{
	public class StoragePathConstructor
	{
		private UserConnection _userConnection;

		public StoragePathConstructor(UserConnection userConnection)
		{
			_userConnection = userConnection;
		}

		/// <summary>
		/// The record is queried only when at least one level column is configured, and the query
		/// runs without admin rights. For example, section Account with level 2 column Type whose
		/// value is Partner gives "Account/Partner". Values are added using their ToString form.
		/// </summary>
		public string GetStoragePath(StorageStructure storageStructure, string sectionName, Guid recordId)
		{
			var sectionFolder = sectionName;
			var entitySchemaQuery = new EntitySchemaQuery(_userConnection.EntitySchemaManager, sectionName) {
				UseAdminRights = false
			};

			string level2Name = null;
			string level3Name = null;

			if (!string.IsNullOrEmpty(storageStructure.Level2Column)) {
				level2Name = entitySchemaQuery.AddColumn(storageStructure.Level2Column).Name;
			}

			if (!string.IsNullOrEmpty(storageStructure.Level3Column)) {
				level3Name = entitySchemaQuery.AddColumn(storageStructure.Level3Column).Name;
			}

			if (level2Name != null || level3Name != null) {
				var sectionEntity = entitySchemaQuery.GetEntity(_userConnection, recordId);

				if (level2Name != null) {
					// Maps the query column's name back to the schema column's value name, which
					// GetColumnValue expects.
					var level2Path = sectionEntity.Schema.Columns.GetByName(level2Name).ColumnValueName;
					var level2Value = sectionEntity.GetColumnValue(level2Path).ToString();
					sectionFolder += ("/" + level2Value);
				}

				if (level3Name != null) {
					var level3Path = sectionEntity.Schema.Columns.GetByName(level3Name).ColumnValueName;
					var level3Value = sectionEntity.GetColumnValue(level3Path).ToString();
					sectionFolder += ("/" + level3Value);
				}
			}

			return sectionFolder;
		}
	}
}
