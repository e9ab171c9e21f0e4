using PRINODOR.ExceptionManagement.Classes;

namespace PRINODOR.ExceptionManagement.Classes
{
	/// <summary>
	/// Implement this interface to provide additional info
	/// specific to the application type.
	/// </summary>
	public interface IAdditionalInfoProvider
	{
		/// <summary>
		/// The dictionary is filled in place; instanceName names the caller.
		/// </summary>
		void ProvideAdditionalInfo(string instanceName, AdditionalInfoDictionary additionalInfo);
	}
}
