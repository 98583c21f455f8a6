/*
 * Four public string settings, each starting empty; the factory reads DatabaseType and
 * ConnectionString.
 */
namespace DBAcess
{
	/// <summary>
	/// 数据访问参数。
	/// </summary>
	public class PersistenceProperty
	{
		public string ConnectionString = string.Empty;
		public string DatabaseType = string.Empty;
		public string UserID = string.Empty;
		public string Password = string.Empty;

		public PersistenceProperty()
		{
		}
	}
}
