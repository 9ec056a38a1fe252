#!/usr/bin/env bash
# SMTP receiver for the runs and the tests (Debian's python3-aiosmtpd) on 127.0.0.1:${SMTP_PORT:-12525}:
# every delivered message is written to the maildir $BACKEND_RUN/mail (new/), with X-MailFrom and X-RcptTo headers.
# Body lines longer than SMTP's 1000 characters are taken (Mono's SmtpClient sends long HTML lines unwrapped).
set -euo pipefail
cd "$(dirname "$0")/.."
strRun="${BACKEND_RUN:-$PWD/.run}"
nPort="${SMTP_PORT:-12525}"
mkdir -p "$strRun/mail/new" "$strRun/mail/cur" "$strRun/mail/tmp"
if ! [ -f "$strRun/smtp.pid" ] || ! kill -0 "$(cat "$strRun/smtp.pid")" 2>/dev/null; then
    /usr/bin/python3 -c 'from aiosmtpd.smtp import SMTP; SMTP.line_length_limit = 1 << 20; from aiosmtpd.main import main; main()' -n -l "127.0.0.1:$nPort" -c aiosmtpd.handlers.Mailbox "$strRun/mail" >"$strRun/smtp.log" 2>&1 &
    echo $! >"$strRun/smtp.pid"
    for i in $(seq 1 40); do
        (echo >"/dev/tcp/127.0.0.1/$nPort") 2>/dev/null && break
        sleep 0.25
    done
fi
echo "SMTP on 127.0.0.1:$nPort, mail in $strRun/mail"
