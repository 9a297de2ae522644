#!/bin/sh
# Stands in for the mail server that dead-air alerts go through: Python's smtpd DebuggingServer on 127.0.0.1:25
# (Debian bookworm's python3 is 3.11, which still has smtpd). Every mail it gets is printed to standard output.
# Port 25 means no STARTTLS (the program uses it on every other port); binding it needs root.
exec /usr/bin/python3 -u -W ignore::DeprecationWarning -m smtpd -n -c DebuggingServer 127.0.0.1:25
