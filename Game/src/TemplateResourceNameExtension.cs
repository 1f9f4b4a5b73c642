/*
 * Reads a numeric identifier from a template's resource name by taking the first run of digits in
 * its last slash-separated segment, or -1 when no number parses.
 */
using Ixtarex.Engine;
using System;

namespace Game
{
    public static class TemplateResourceNameExtension
    {
        public static int GetTemplateNumber(this Template template)
        {
            var split = template.ResourceName.Split('/');

            var resourceID = split[split.Length - 1];

            // strip out all the letters. they should be numbers surrounded by non-number characters.
            var numberString = System.Text.RegularExpressions.Regex.Match(resourceID, @"\d+").Value;

            int templateID;
            // Example: "Units/Tank12b" gives segment "Tank12b", match "12", result 12; no digits,
            // or digits beyond int range, give -1.
            if (Int32.TryParse(numberString, out templateID))
            {
                return templateID;
            }
            else
            {
                return -1;
            }
        }
    }
}
