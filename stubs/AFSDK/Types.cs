// Stand-in for the AF SDK's value types that Module1 only names.
namespace OSIsoft.AF.Asset
{
    public class AFValues
    {
    }
}

namespace OSIsoft.AF.Data
{
    public enum AFSummaryTypes
    {
    }
}
