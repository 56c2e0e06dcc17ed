namespace QUASAREL.Core
{
	/// <summary>
	/// Структура внешнего хранилища для текущей секции
	/// </summary>
	public class StorageStructure
	{
		/// <summary>
		/// Имя столбца для группировки 2 уровня
		/// </summary>
		public string Level2Column { get; set; }
		
		/// <summary>
		/// Имя столбца для группировки 3 уровня
		/// </summary>
		public string Level3Column { get; set; }	
	}
}
