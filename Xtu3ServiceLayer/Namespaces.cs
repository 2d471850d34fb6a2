// The service layer names PerfTuneCommon.Utilities, of which it uses nothing.
namespace PerfTuneCommon.Utilities
{
}
