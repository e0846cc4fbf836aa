/*
 * Tag origin, USERCREATED or AIGENERATED; USERCREATED is the default.
 */
namespace Domain.Types
{
    public enum TagType
    { 
        USERCREATED,
        AIGENERATED
    }
}
