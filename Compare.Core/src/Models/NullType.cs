/*
 * States a comparison cell can take, from a present value to missing data or errors.
 */
namespace Compare.Core.Models
{
    public enum NullType
    {
        VALUE_NOT_NULL,
        VALUE_NULL,
        MISSING_RESULT_SET,
        MISSING_ROW,
        MISSING_COLUMN,
        ERROR,
        MISSING_READ_ONLY_AVAILABILITY_GROUP
    }
}
