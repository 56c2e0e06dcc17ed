namespace QUASAREL.Core
{
	using System.Data;
	using BPMSoft.Core;
	using BPMSoft.Core.DB;

	/// <summary>
	/// Класс загрузчика структуры хранилища для текущей секции
	/// </summary>
	public class StorageStructureLoader
	{
		private UserConnection _userConnection;
		
		public StorageStructureLoader(UserConnection userConnection) {
			_userConnection = userConnection;
		}

		/// <summary>
		/// Загружает структуру хранилища для секции.
		/// </summary>
		/// <param name="sectionName">Наименование схемы секции.</param>
		/// <returns>Структура хранилища для указанной секции.</returns>
		public StorageStructure Load(string sectionName) {
			Select select = GetStorageStructureSelect(sectionName);
			
			using (var dbExecutor = _userConnection.EnsureDBConnection()) {
				using (var reader = select.ExecuteReader(dbExecutor)) {
					// With no row, both levels stay null.
					if (reader.Read()) {
						return new StorageStructure() {
							Level2Column = reader.GetString(0),
							Level3Column = reader.GetString(1),
						};
					}
				}
			}
			return new StorageStructure();
		}

		/// <summary>
		/// Метод возвращает селект настроек структуры хранилища
		/// </summary>
		/// <returns></returns>
		private Select GetStorageStructureSelect(string sectionName) {
			// A section with several structure rows uses any one of them.
			Select select =  new Select(_userConnection)
				.Top(1).Column("ss", "Level2")
					   .Column("ss", "Level3")
				.From("PtStorageStructure").As("ss")
				.InnerJoin("SysModule").As("sm").On("sm", "Id").IsEqual("ss", "SectionId")
				.Where("sm", "Code").IsEqual(Column.Parameter(sectionName));
			HintsHelper.SpecifyNoLockHints(select, true);
			return select;
		}
	}
}
