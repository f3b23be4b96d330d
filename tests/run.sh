#!/usr/bin/env bash
# 安装并启动 MariaDB，建测试库和用户，然后运行全部测试
set -euo pipefail
cd "$(dirname "$0")/.."
DB=${ZV_MYSQL_DB:-zenmevio_test}
USER_ID=${ZV_MYSQL_USER:-zenmevio}
PWD_=${ZV_MYSQL_PWD:-zenmevio}
if ! command -v mariadbd >/dev/null; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q mariadb-server
fi
mariadb-admin ping >/dev/null 2>&1 || service mariadb start
for host in localhost 127.0.0.1; do
    mariadb -e "CREATE DATABASE IF NOT EXISTS \`$DB\`; CREATE USER IF NOT EXISTS '$USER_ID'@'$host' IDENTIFIED BY '$PWD_'; GRANT ALL ON \`$DB\`.* TO '$USER_ID'@'$host';"
done
dotnet test tests/ZenmeVio.Database.Tests
