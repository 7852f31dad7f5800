/*
 * Two-valued enum numbered from one, so a zero default matches neither member.
 */
namespace dalvino {
    internal enum spfvk {
        
        ezpuw = 1,
        
        fggyd = 2,
    }
}
