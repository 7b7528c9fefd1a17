/*
 * Holder for a list of form tasks returned together.
 */
using System.Collections.Generic;

namespace TalraVan.Models.LorlerexApi
{
    public class RegisterV4Response
    {
        public List<RegisterFormTask> Tasks { get; set; }
    }
}
