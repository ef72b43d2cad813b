/*
 * Reads and writes named setting values on numbered layers, with one Get and one Set for each
 * value type; each Get hands its result back through an out parameter.
 */
namespace Sony.RaldaVo
{
    // Typed access to settings kept by name and layer.
    public interface ISettingsEx
    {
        void GetInt32(string name, uint layer, out int value);
        void GetUInt32(string name, uint layer, out uint value);
        void GetBool(string name, uint layer, out bool value);
        void GetDouble(string name, uint layer, out double value);
        void SetInt32(string name, uint layer, int value);
        void SetUInt32(string name, uint layer, uint value);
        void SetBool(string name, uint layer, bool value);
        void SetDouble(string name, uint layer, double value);
    }
}
