/*
 * FM radio source with no settings or behaviour beyond the base row.
 */
namespace TVServices.Core
{
   public class BoardSourceFMRadio : BoardSource
    {
       public BoardSourceFMRadio()
       {

       }
    }
}
