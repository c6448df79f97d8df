#!/bin/bash
# Stops the stand-ins that start.sh started.
cd "$(dirname "$0")"
[ -f run/pids ] && kill $(cat run/pids) 2>/dev/null; rm -f run/pids
