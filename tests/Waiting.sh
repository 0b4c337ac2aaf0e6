#!/bin/sh
# Test program that waits: it writes its process id beside itself, then becomes sleep.
echo $$ > "$0.pid"
exec sleep 30
