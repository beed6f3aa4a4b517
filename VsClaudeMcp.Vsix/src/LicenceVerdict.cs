/*
 * Holds one licence check result: a standing, whether use is allowed, and optional details.
 * Describe turns these into the single status line the settings panel shows, and Of builds a bare
 * verdict with only the standing and the allowed flag set.
 */
using System;

namespace VsClaudeMcp.Vsix
{
   // What the panel asks about the licence: its standing, whether use is
   // allowed, and the details shown alongside it.
   internal sealed class LicenceVerdict
   {
      public LicenceStanding Standing { get; set; }
      public bool Allowed { get; set; }
      public int? DaysLeft { get; set; }
      public string LicensedTo { get; set; }
      public string KeyHint { get; set; }
      public int? Seats { get; set; }
      public DateTimeOffset? Expires { get; set; }

      public string Describe()
      {
         switch (Standing)
         {
            case LicenceStanding.Licensed:
               // Each optional part is added only when non-empty. LicensedTo "X" with KeyHint
               // "1234" gives "Licensed to X · key ending 1234".
               return "Licensed" + (string.IsNullOrEmpty(LicensedTo) ? "" : " to " + LicensedTo)
                                  + (string.IsNullOrEmpty(KeyHint) ? "" : " · key ending " + KeyHint);
            case LicenceStanding.Trial:
               // Only exactly 1 takes the singular; 5 gives "Free trial · 5 days left".
               return "Free trial · " + (DaysLeft == 1 ? "1 day" : DaysLeft + " days") + " left";
            case LicenceStanding.TrialEnded:
               return "The free trial has ended";
            case LicenceStanding.LicenceUnconfirmed:
               return "The licence needs to be confirmed online";
            case LicenceStanding.Unchecked:
               return "Licence not checked yet";
            default:
               // Unconfigured falls through to here, giving an empty description.
               return "";
         }
      }

      public static LicenceVerdict Of(LicenceStanding standing, bool allowed)
      {
         return new LicenceVerdict { Standing = standing, Allowed = allowed };
      }
   }
}
