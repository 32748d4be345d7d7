# Sourced by .ci/run, run.sh and the README's test command: installs Firebird 3 and the PDF tools of the
# runs (enscript, ghostscript) from Debian's packages when missing, starts Firebird and exports ISC_USER, ISC_PASSWORD.
if ! command -v isql-fb >/dev/null || ! command -v enscript >/dev/null || ! command -v ps2pdf >/dev/null; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq firebird3.0-server firebird3.0-utils enscript ghostscript >/dev/null
fi
if ! (exec 3<>/dev/tcp/127.0.0.1/3050) 2>/dev/null; then
  mkdir -p /run/firebird3.0 && chown firebird:firebird /run/firebird3.0
  su -s /bin/sh firebird -c '/usr/sbin/fbguard -daemon -forever'
  for i in $(seq 30); do (exec 3<>/dev/tcp/127.0.0.1/3050) 2>/dev/null && break; sleep 1; done
fi
. /etc/firebird/3.0/SYSDBA.password
export ISC_USER ISC_PASSWORD
