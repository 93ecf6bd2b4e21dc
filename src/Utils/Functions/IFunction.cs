/*
 * Contract for any function that maps one double x to one double y.
 */
namespace SolmeLix.Utils.Functions
{
    public interface IFunction
    {
        double CalculateY(double x);
    }
}
