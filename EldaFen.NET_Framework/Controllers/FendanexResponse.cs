/*
 * Carries the posted payment text, its signature and custom fields as strings.
 */
using System;
using System.Web;

namespace EldaFen.NET_Framework.Controllers
{
    public class FendanexResponse
    {
        public String Payment { get; set; }
        public String Signature { get; set; }
        public String Custom_fields { get; set; }
    }
}
