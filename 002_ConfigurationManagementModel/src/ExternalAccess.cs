using GenericUtilsNet;

namespace ConfigurationManagementModel
{
}
