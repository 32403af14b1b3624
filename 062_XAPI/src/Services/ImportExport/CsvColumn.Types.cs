/*
 * Building blocks for CSV column handling in extension import and export. An enum tells which
 * object set a column affects, and three delegates give each column its validate, set and get
 * steps. The validate and set delegates receive the import runtime data and the raw cell value,
 * while get receives the export runtime and returns the cell text.
 */
using SOLLAVEX.Configuration;

namespace XAPI.Services.ImportExport
{
	/// <summary>
	/// Extension is zero and Unknown is last, with value three.
	/// </summary>
	public enum ObjectType
	{
		/// <summary>
		/// Enlisted value affects object set Extension.
		/// </summary>
		Extension = 0,

		/// <summary>
		/// Enlisted value affects object set DnProperty.
		/// </summary>
		DnProperty,

		/// <summary>
		/// Enlisted value affects object set Function.
		/// </summary>
		Function,

		/// <summary>
		/// Enlisted value affects unknow object.
		/// </summary>
		Unknown,
		ExtensionProperty = Extension,
		
	}

	/// <summary>
	/// The delegate to call validate function.
	/// </summary>
	public delegate string ValidateProc( CsvColumn col, Extension ext, string value, ExtensionsImportRuntime data );

	/// <summary>
	/// The delegate to call save function.
	/// </summary>
	public delegate void SetProc( CsvColumn col, Extension ext, string value, ExtensionsImportRuntime data );

	/// <summary>
	/// The delegate to call get function.
	/// </summary>
	public delegate string GetProc( CsvColumn col, Extension ext, ExtensionsExportRuntime data );

}
