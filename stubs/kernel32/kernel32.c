/*
 * Stand-in for the one kernel32.dll call that TVServices.Core makes on this machine:
 * GetUserGeoID. Windows keeps the user's nation in the region settings; here it comes
 * from the environment variable USER_GEO_NATION (a GeoID, e.g. 242 or 244).
 * Built by the core project's build with gcc, mapped by TVServices.Core.dll.config.
 */
#include <stdlib.h>

#define GEOCLASS_NATION 16
#define GEOID_NOT_AVAILABLE (-1)

int GetUserGeoID(int geoClass)
{
    const char *nation = getenv("USER_GEO_NATION");
    if (geoClass != GEOCLASS_NATION || nation == NULL || *nation == '\0')
        return GEOID_NOT_AVAILABLE;
    return atoi(nation);
}
