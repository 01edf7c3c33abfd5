/*
 * Holds worker, datacenter and sequence settings, each defaulting to zero.
 */
namespace CALNELIA.AppCore.Support.IdGenerator;
public class IdGeneratorOptions
{
    public int WorkerId { get; set; } = 0;
    public int DatacenterId { get; set; } = 0;
    public int Sequence { get; set; } = 0;
}
