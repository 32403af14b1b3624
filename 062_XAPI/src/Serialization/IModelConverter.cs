/*
 * Two-way converter between a phone system object type and an API model type; each direction takes
 * a destination and a source and returns the converted object. The API type must have a
 * parameterless constructor.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using XAPI.Validators;

namespace XAPI.Serialization
{
	public interface IModelConverter<TOMType, TXAPIType> where TXAPIType : class, new()
	{
		TXAPIType ToXAPI(TXAPIType dest, TOMType src);
		TOMType ToPhoneSystem(TOMType dest, TXAPIType src);
	}
}
