#!/bin/sh
# Stand-in for the vendor's driver installers: writes its whole command line, an argument a line,
# into the log file named by its -f2 argument, so each run can be read back.
for arg; do
    case $arg in -f2*) log=${arg#-f2} ;; esac
done
printf '%s\n' "$0" "$@" > "$log"
