/*
 * Orders view types by their underlying enum values, returning -1, 0 or 1, so sorting with it
 * gives ascending enum order.
 */
using System.Collections.Generic;

namespace DentalHelperLib
{
    public class ImplantPlanningViewTypeComparer : IComparer<ImplantPlanningViewType>
    {

        public int Compare(ImplantPlanningViewType x, ImplantPlanningViewType y)
        {
            if (x < y)
            {
                return -1;
            }
            else if (x > y)
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }
    }
}
