#!/usr/bin/env bash
# Starts QuabeRa against a new database made from sql/ (one KSEFKONF row, token login, task -23)
# and against stubs/KSeF serving stubs/KSeF/faktury; extra switches are passed on (e.g. -LOGLEVEL=1).
set -e
cd "$(dirname "$0")"
. sql/firebird.sh
dotnet build -v q --nologo QuabeRa.sln >/dev/null
dir=/tmp/quabera; db=$dir/quabera.fdb
mkdir -p $dir && chmod 777 $dir && rm -f $db $dir/tokencert.pem
dotnet stubs/KSeF/bin/Debug/net10.0/KSeF.dll stubs/KSeF/faktury 1234563218 DEMO-TOKEN $dir/tokencert.pem http://127.0.0.1:5080 > $dir/ksef.log &
trap "kill $!" EXIT
until grep -q /v2 $dir/ksef.log 2>/dev/null; do curl -s -o /dev/null http://127.0.0.1:5080/v2/security/public-key-certificates || sleep 0.3; done
isql-fb -q <<SQL
CREATE DATABASE '127.0.0.1:$db' DEFAULT CHARACTER SET UTF8;
INPUT sql/schema.sql;
INSERT INTO KSEFKONF (NAZWA, URL, QRLINK, AUTHTYPE, IDENTTYPE, IDENTVALUE, TOKEN, TOKENCERT, DODATKOWE) VALUES ('Quabera', 'http://127.0.0.1:5080/v2',
'https://qr-test.ksef.mf.gov.pl', 0, 'Nip', '1234563218', 'DEMO-TOKEN', '$(cat $dir/tokencert.pem)', 'DATAOD=2026-10-01
SPRZEDAZ=1
ZAKUP=1
INNE=1
XML=1
XML2HTML=1
XML2PDF=enscript -q -B -t \$Numerksef\$ -p - | ps2pdf - -
KONTRAHENCI_ROZPOZNAJ=1
KONTRAHENCI_ROZPOZNAJ_BRAK=2
ODBIORCY_ROZPOZNAJ=1
PARAGONY_ROZPOZNAJ=1');
INSERT INTO ZWZADANIA (ID, OPIS) VALUES (-23, 'QuabeRa');
COMMIT;
SQL
dotnet src/bin/Debug/net10.0/QuabeRa.dll -DBHOST=127.0.0.1 -DBPATH=$db -KSEFKONF_ID=1 -LOGLEVEL=0 -ZWZADANIA_ID=-23 "$@"
