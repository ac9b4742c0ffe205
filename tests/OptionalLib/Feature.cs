/*
 * Declares one empty public class with no members or behaviour.
 */
namespace OptionalLib
{
    public class Feature
    {
    }
}
