#!/bin/sh
# Stand-in for taldero's root updater /usr/lib/taldero-server/update.sh. The real one installs system
# packages and is not rebuilt here: the plugin only checks that this file is there. A person plays its
# answer by writing /var/lib/taldero-update/status.json (see README).
echo "taldero updater stand-in: nothing is installed" >&2
exit 1
