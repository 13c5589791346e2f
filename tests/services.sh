#!/usr/bin/env bash
# Installs (with apt-get, when missing) and starts the servers the tests use, each on 127.0.0.1
# on its own port: MariaDB for the MySQL backend, PostgreSQL 15 and an FTP server (pyftpdlib).
# Safe to run twice: a server that already answers is left alone.
set -e
DIR=${EVLEDOR_SERVICES_DIR:-/tmp/evledor-services}
MYSQL_PORT=${EVLEDOR_MYSQL_PORT:-13306}
PG_PORT=${EVLEDOR_PG_PORT:-15432}
FTP_PORT=${EVLEDOR_FTP_PORT:-2121}
USER_NAME=${EVLEDOR_USER:-evledor}
PASSWORD=${EVLEDOR_PASSWORD:-evledor}
PG_BIN=/usr/lib/postgresql/15/bin

if ! command -v mariadbd >/dev/null || [ ! -x $PG_BIN/initdb ] || ! /usr/bin/python3 -c "import pyftpdlib" 2>/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server postgresql-15 python3-pyftpdlib >/dev/null
fi
RUN="$DIR/run" # sockets and logs, writable by the mysql and postgres users
mkdir -p "$RUN"
chmod 755 "$DIR"
chmod 1777 "$RUN"
cd "$DIR" # the servers keep this folder as their working directory

wait_for() { # name, command
    for _ in $(seq 1 60); do
        if eval "$2" >/dev/null 2>&1; then return 0; fi
        sleep 1
    done
    echo "$1 did not start" >&2
    exit 1
}

# MariaDB
if ! mariadb-admin --socket="$RUN/mysql.sock" ping >/dev/null 2>&1; then
    if [ ! -d "$DIR/mysql/mysql" ]; then
        mkdir -p "$DIR/mysql" && chown mysql:mysql "$DIR/mysql"
        mariadb-install-db --user=mysql --datadir="$DIR/mysql" >/dev/null
    fi
    setsid nohup mariadbd --no-defaults --user=mysql --datadir="$DIR/mysql" --bind-address=127.0.0.1 \
        --port="$MYSQL_PORT" --socket="$RUN/mysql.sock" --pid-file="$RUN/mysql.pid" \
        --log-error="$RUN/mysql.log" >/dev/null 2>&1 < /dev/null &
    wait_for MariaDB "mariadb-admin --socket='$RUN/mysql.sock' ping"
fi
for HOST in localhost %; do
    mariadb --socket="$RUN/mysql.sock" -uroot -e "CREATE USER IF NOT EXISTS '$USER_NAME'@'$HOST' IDENTIFIED BY '$PASSWORD'; GRANT ALL PRIVILEGES ON *.* TO '$USER_NAME'@'$HOST' WITH GRANT OPTION;"
    # A replica user with no rights, for the tests of reads that fall back to a replica
    mariadb --socket="$RUN/mysql.sock" -uroot -e "CREATE USER IF NOT EXISTS '${USER_NAME}_reader'@'$HOST' IDENTIFIED BY '$PASSWORD';"
done

# PostgreSQL 15
if ! $PG_BIN/pg_isready -h 127.0.0.1 -p "$PG_PORT" >/dev/null 2>&1; then
    if [ ! -f "$DIR/pg/PG_VERSION" ]; then
        mkdir -p "$DIR/pg" && chown postgres:postgres "$DIR/pg"
        su postgres -c "$PG_BIN/initdb -D '$DIR/pg' -U postgres --auth-local=trust --auth-host=scram-sha-256" >/dev/null
    fi
    su postgres -c "$PG_BIN/pg_ctl -D '$DIR/pg' -l '$RUN/pg.log' -o \"-c listen_addresses=127.0.0.1 -p $PG_PORT -k '$RUN'\" start" >/dev/null
    wait_for PostgreSQL "$PG_BIN/pg_isready -h 127.0.0.1 -p $PG_PORT"
fi
su postgres -c "psql -h '$RUN' -p $PG_PORT -U postgres -tAc \"SELECT 1 FROM pg_roles WHERE rolname = '$USER_NAME'\"" | grep -q 1 ||
    su postgres -c "psql -h '$RUN' -p $PG_PORT -U postgres -qc \"CREATE ROLE \\\"$USER_NAME\\\" LOGIN SUPERUSER PASSWORD '$PASSWORD'\""
su postgres -c "psql -h '$RUN' -p $PG_PORT -U postgres -tAc \"SELECT 1 FROM pg_roles WHERE rolname = '${USER_NAME}_reader'\"" | grep -q 1 ||
    su postgres -c "psql -h '$RUN' -p $PG_PORT -U postgres -qc \"CREATE ROLE \\\"${USER_NAME}_reader\\\" LOGIN PASSWORD '$PASSWORD'\""

# FTP
if ! (exec 3<>/dev/tcp/127.0.0.1/$FTP_PORT) 2>/dev/null; then
    mkdir -p "$DIR/ftp"
    setsid nohup /usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p "$FTP_PORT" -w -d "$DIR/ftp" \
        -u "$USER_NAME" -P "$PASSWORD" >"$RUN/ftp.log" 2>&1 < /dev/null &
    wait_for FTP "(exec 3<>/dev/tcp/127.0.0.1/$FTP_PORT)"
fi
echo "services ready: MariaDB 127.0.0.1:$MYSQL_PORT, PostgreSQL 127.0.0.1:$PG_PORT, FTP 127.0.0.1:$FTP_PORT"
