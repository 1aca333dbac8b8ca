/*
 * Stand-in for the Microsoft Access ODBC driver, "Microsoft Access Driver (*.mdb, *.accdb)",
 * which does not exist on Linux. install.sh registers this shim under that name in unixODBC;
 * it is linked against Debian's SQLite ODBC driver (libsqlite3odbc.so), so every ODBC call but
 * SQLDriverConnect goes to that driver, and the database file is an SQLite file.
 * The SQLite driver reads the file from "Database=" and ignores the Access driver's "Dbq=",
 * so SQLDriverConnect renames a Dbq key to Database and hands on to the real one.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sql.h>
#include <sqlext.h>

typedef SQLRETURN (*driver_connect_fn)(SQLHDBC, SQLHWND, SQLCHAR *, SQLSMALLINT, SQLCHAR *,
                                       SQLSMALLINT, SQLSMALLINT *, SQLUSMALLINT);

SQLRETURN SQL_API SQLDriverConnect(SQLHDBC hdbc, SQLHWND hwnd, SQLCHAR *in, SQLSMALLINT in_length,
                                   SQLCHAR *out, SQLSMALLINT out_max, SQLSMALLINT *out_length,
                                   SQLUSMALLINT completion)
{
    driver_connect_fn real = (driver_connect_fn)dlsym(RTLD_NEXT, "SQLDriverConnect");
    size_t length = in_length == SQL_NTS ? strlen((const char *)in) : (size_t)in_length;
    char *renamed = calloc(length + sizeof "Database=", 1);
    size_t from = 0, to = 0;
    while (from < length) {
        if ((from == 0 || in[from - 1] == ';') && length - from >= 4 && strncasecmp((const char *)in + from, "Dbq=", 4) == 0) {
            memcpy(renamed + to, "Database=", 9);
            to += 9;
            from += 4;
        } else {
            renamed[to++] = (char)in[from++];
        }
    }
    SQLRETURN result = real(hdbc, hwnd, (SQLCHAR *)renamed, SQL_NTS, out, out_max, out_length, completion);
    free(renamed);
    return result;
}
