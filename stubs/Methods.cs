// Stand-in for GenDotNet20, the maker's own library (not served): Mail creates Methods and calls nothing on it.
namespace GenDotNet20 {
    public class Methods {
    }
}
