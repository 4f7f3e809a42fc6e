#!/bin/sh
# Stand-in for Ceement's installer, install.cmd in %temp%\Ceement, which setup.exe runs.
# Records that it ran: appends a line to the file named by CEEMENT_LOG.
[ -n "$CEEMENT_LOG" ] && echo "install.cmd ran in $(pwd)" >> "$CEEMENT_LOG"
exit 0
