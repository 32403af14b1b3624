using GenericUtilsNet;
using Error = GenericUtilsNet.Error;

namespace ConfigurationManagementModel
{
}
