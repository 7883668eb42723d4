/*
 * Declares a four-value enum naming a license source, including none.
 */
using System.Text.Json;

namespace VELSANOR;

internal enum VELSANORLicenseSource
{
    None,
    LemonSqueezy,
    DorveTraDeveloper,
    DorveTraCommercial
}
