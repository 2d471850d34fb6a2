/*
 * Names processor information queries by uint code; the turbo and digital thermal sensor names
 * share the value 6, so both map to one value.
 */
namespace BravaRex.XtuApplication
{
    public enum ProcessorInfoType : uint
    {
        PROCESSOR_FAMILY_MODEL = 0x00000001,
        PROCESSOR_TURBO_AVAILABLE = 0x00000006,
        PROCESSOR_DIGITAL_THERMAL_SENSOR_AVAILABLE = 0x00000006,
        PROCESSOR_EXTENDED_FUNCTION_COUNT = 0x80000000,
        PROCESSOR_EXTENDED_FEATURES = 0x80000001,
        PROCESSOR_BRAND_STRING_ONE = 0x80000002,
        PROCESSOR_BRAND_STRING_TWO = 0x80000003,
        PROCESSOR_BRAND_STRING_THREE = 0x80000004,
    }
}
