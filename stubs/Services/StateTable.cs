// Part of the stand-in services: the small table of countries and their states that the Graph API and TechDirect
// stand-ins answer from. It holds the United States and Australia; any other country is unknown to them.

namespace StandInServices
{
    /// <summary>
    /// States by two-letter country code.
    /// </summary>
    public static class StateTable
    {
        public static readonly Dictionary<string, (string Code, string Name)[]> Countries = new Dictionary<string, (string Code, string Name)[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["US"] = new[]
            {
                ("AL", "Alabama"),
                ("AK", "Alaska"),
                ("AZ", "Arizona"),
                ("AR", "Arkansas"),
                ("CA", "California"),
                ("CO", "Colorado"),
                ("CT", "Connecticut"),
                ("DE", "Delaware"),
                ("DC", "District of Columbia"),
                ("FL", "Florida"),
                ("GA", "Georgia"),
                ("HI", "Hawaii"),
                ("ID", "Idaho"),
                ("IL", "Illinois"),
                ("IN", "Indiana"),
                ("IA", "Iowa"),
                ("KS", "Kansas"),
                ("KY", "Kentucky"),
                ("LA", "Louisiana"),
                ("ME", "Maine"),
                ("MD", "Maryland"),
                ("MA", "Massachusetts"),
                ("MI", "Michigan"),
                ("MN", "Minnesota"),
                ("MS", "Mississippi"),
                ("MO", "Missouri"),
                ("MT", "Montana"),
                ("NE", "Nebraska"),
                ("NV", "Nevada"),
                ("NH", "New Hampshire"),
                ("NJ", "New Jersey"),
                ("NM", "New Mexico"),
                ("NY", "New York"),
                ("NC", "North Carolina"),
                ("ND", "North Dakota"),
                ("OH", "Ohio"),
                ("OK", "Oklahoma"),
                ("OR", "Oregon"),
                ("PA", "Pennsylvania"),
                ("RI", "Rhode Island"),
                ("SC", "South Carolina"),
                ("SD", "South Dakota"),
                ("TN", "Tennessee"),
                ("TX", "Texas"),
                ("UT", "Utah"),
                ("VT", "Vermont"),
                ("VA", "Virginia"),
                ("WA", "Washington"),
                ("WV", "West Virginia"),
                ("WI", "Wisconsin"),
                ("WY", "Wyoming"),
            },
            ["AU"] = new[]
            {
                ("ACT", "Australian Capital Territory"),
                ("NSW", "New South Wales"),
                ("NT", "Northern Territory"),
                ("QLD", "Queensland"),
                ("SA", "South Australia"),
                ("TAS", "Tasmania"),
                ("VIC", "Victoria"),
                ("WA", "Western Australia"),
            }
        };
    }
}
