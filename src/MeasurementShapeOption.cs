/*
 * Enumerates measurement shape choices: no shape, or a circular one.
 */
namespace Rendario.Applications.Perseus.Common.ViewModels
{
    public enum MeasurementShapeOption
    {
        None,
        Circular
    }
}
