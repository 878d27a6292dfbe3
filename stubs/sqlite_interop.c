/*
 * sqlite_interop.c - a stand-in for the native SQLite.Interop library that the
 * managed System.Data.SQLite (1.0.111, net46 build) calls through P/Invoke,
 * implemented over the system libsqlite3. Written for this project from the
 * managed caller's declarations; it is not the vendor's source.
 *
 * Only the *_interop / interop_* entry points are defined here. The plain
 * sqlite3_* entry points that the managed code also calls are found in
 * libsqlite3, which this library links against. Every connection opened here
 * gets the SQL functions last_rows_affected() and charindex(), used by the EF6
 * provider (charindex for string Contains/IndexOf).
 *
 * Build: gcc -shared -fPIC -O2 -o libSQLite.Interop.so stubs/sqlite_interop.c -lsqlite3
 * Use:   Mono dllmap of "SQLite.Interop.dll" to the built .so in
 *        System.Data.SQLite.dll.config beside System.Data.SQLite.dll.
 */
#include <string.h>
#include <sqlite3.h>

#define API __attribute__((visibility("default")))

/* Byte length of a C string, 0 for NULL. */
static int slen(const char *s) { return s ? (int)strlen(s) : 0; }

/* last_rows_affected(): rows changed by the connection's last statement. */
static void last_rows_affected(sqlite3_context *ctx, int argc, sqlite3_value **argv)
{
    (void)argc; (void)argv;
    sqlite3_result_int(ctx, sqlite3_changes(sqlite3_context_db_handle(ctx)));
}

/* charindex(needle, haystack [, start]): 1-based character position of needle
 * in haystack at or after start, 0 when absent, NULL when either is NULL.
 * Case-sensitive, like the vendor interop's extension function. */
static void charindex(sqlite3_context *ctx, int argc, sqlite3_value **argv)
{
    const char *aguja = (const char *)sqlite3_value_text(argv[0]);
    const char *pajar = (const char *)sqlite3_value_text(argv[1]);
    if (!aguja || !pajar) { sqlite3_result_null(ctx); return; }
    int inicio = argc == 3 ? sqlite3_value_int(argv[2]) : 1;
    if (inicio < 1) inicio = 1;
    size_t largo = strlen(aguja);
    int posicion = 1;
    for (const char *p = pajar; ; posicion++) {
        if (posicion >= inicio && strncmp(p, aguja, largo) == 0) { sqlite3_result_int(ctx, posicion); return; }
        if (!*p) break;
        do p++; while ((*p & 0xC0) == 0x80);   /* next UTF-8 character */
    }
    sqlite3_result_int(ctx, 0);
}

/* extFuncs (the managed side's "extension functions" switch) is not used:
 * the extra functions last_rows_affected and charindex are always added. */
API int sqlite3_open_interop(const char *name, const char *vfs, int flags,
                             int extFuncs, sqlite3 **pdb)
{
    (void)extFuncs;
    int rc = sqlite3_open_v2(name, pdb, flags, vfs);
    if (rc != SQLITE_OK) {
        sqlite3_close(*pdb);
        *pdb = NULL;
        return rc;
    }
    rc = sqlite3_create_function(*pdb, "last_rows_affected", 0, SQLITE_UTF8,
                                 NULL, last_rows_affected, NULL, NULL);
    if (rc == SQLITE_OK)
        rc = sqlite3_create_function(*pdb, "charindex", 2, SQLITE_UTF8, NULL, charindex, NULL, NULL);
    if (rc == SQLITE_OK)
        rc = sqlite3_create_function(*pdb, "charindex", 3, SQLITE_UTF8, NULL, charindex, NULL, NULL);
    return rc;
}

API int sqlite3_close_interop(sqlite3 *db) { return sqlite3_close_v2(db); }

API int sqlite3_prepare_interop(sqlite3 *db, const char *sql, int nBytes,
                                sqlite3_stmt **stmt, const char **tail,
                                int *tailBytes)
{
    *tail = NULL;
    int rc = sqlite3_prepare_v2(db, sql, nBytes, stmt, tail);
    *tailBytes = (*tail && nBytes >= 0) ? nBytes - (int)(*tail - sql) : slen(*tail);
    return rc;
}

API int sqlite3_finalize_interop(sqlite3_stmt *stmt) { return sqlite3_finalize(stmt); }
API int sqlite3_reset_interop(sqlite3_stmt *stmt) { return sqlite3_reset(stmt); }
API int sqlite3_changes_interop(sqlite3 *db) { return sqlite3_changes(db); }

API const char *sqlite3_errmsg_interop(sqlite3 *db, int *len)
{
    const char *s = sqlite3_errmsg(db);
    *len = slen(s);
    return s;
}

API const unsigned char *sqlite3_column_text_interop(sqlite3_stmt *stmt, int i, int *len)
{
    const unsigned char *s = sqlite3_column_text(stmt, i);
    *len = s ? sqlite3_column_bytes(stmt, i) : 0;
    return s;
}

/* Column / parameter metadata strings: pointer plus its byte length. */
#define STR_COLUMN_FN(name, call)                                      \
    API const char *name(sqlite3_stmt *stmt, int i, int *len)          \
    {                                                                  \
        const char *s = call(stmt, i);                                 \
        *len = slen(s);                                                \
        return s;                                                      \
    }
STR_COLUMN_FN(sqlite3_column_name_interop, sqlite3_column_name)
STR_COLUMN_FN(sqlite3_column_decltype_interop, sqlite3_column_decltype)
STR_COLUMN_FN(sqlite3_column_table_name_interop, sqlite3_column_table_name)
STR_COLUMN_FN(sqlite3_column_origin_name_interop, sqlite3_column_origin_name)
STR_COLUMN_FN(sqlite3_column_database_name_interop, sqlite3_column_database_name)
STR_COLUMN_FN(sqlite3_bind_parameter_name_interop, sqlite3_bind_parameter_name)

API const unsigned char *sqlite3_value_text_interop(sqlite3_value *v, int *len)
{
    const unsigned char *s = sqlite3_value_text(v);
    *len = s ? sqlite3_value_bytes(v) : 0;
    return s;
}

API int sqlite3_malloc_size_interop(void *p) { return (int)sqlite3_msize(p); }

API const char *interop_libversion(void) { return sqlite3_libversion(); }
API const char *interop_sourceid(void) { return sqlite3_sourceid(); }
API int interop_compileoption_used(const char *name) { return sqlite3_compileoption_used(name); }
API const char *interop_compileoption_get(int i) { return sqlite3_compileoption_get(i); }

/* The managed callbacks have the same shape as SQLite's xFunc/xStep/xFinal,
 * so they are passed straight through. needCollSeq is not supported. */
API int sqlite3_create_function_interop(sqlite3 *db, const char *name, int nArgs,
        int textRep, void *user,
        void (*func)(sqlite3_context *, int, sqlite3_value **),
        void (*step)(sqlite3_context *, int, sqlite3_value **),
        void (*final)(sqlite3_context *), int needCollSeq)
{
    (void)needCollSeq;
    return sqlite3_create_function(db, name, nArgs, textRep, user, func, step, final);
}

API int sqlite3_table_column_metadata_interop(sqlite3 *db, const char *dbName,
        const char *table, const char *column, const char **type,
        const char **collSeq, int *notNull, int *primaryKey, int *autoInc,
        int *typeLen, int *collSeqLen)
{
    *type = *collSeq = NULL;
    int rc = sqlite3_table_column_metadata(db, dbName, table, column, type,
                                           collSeq, notNull, primaryKey, autoInc);
    *typeLen = slen(*type);
    *collSeqLen = slen(*collSeq);
    return rc;
}
