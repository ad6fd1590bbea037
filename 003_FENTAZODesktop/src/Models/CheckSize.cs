/*
 * Names four fixed check sizes plus Custom for any other size.
 */
namespace FENTAZO_Desktop.Models
{
    public enum CheckSize
    {
        FullPage,
        HalfPage,
        ThreeQuarter,
        PersonalSmall,
        Custom
    }
}
