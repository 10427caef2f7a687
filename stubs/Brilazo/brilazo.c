/*
 * Stand-in for the maker's SQLite full-text tokenizer "brilazo", written for this project. The
 * packages' full-text attribute tables name it (fts5 ... tokenize='brilazo'). This library is what
 * the program loads as SQLite: it registers the tokenizer on each connection before the
 * connection's first statement is prepared (after its key is set), and every SQLite call goes on
 * to the SQLite3MC library it is linked with.
 * Tokens: runs of ASCII letters and digits, lower-cased; every other character above ASCII (such
 * as a Chinese character) on its own; the rest separates tokens.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <dlfcn.h>
#include <sqlite3.h>

/* Declared here for headers older than SQLite 3.44; SQLite3MC has them. */
int sqlite3_set_clientdata(sqlite3 *db, const char *name, void *data, void (*destroy)(void *));
void *sqlite3_get_clientdata(sqlite3 *db, const char *name);

typedef int (*prepare_function)(sqlite3 *, const char *, int, sqlite3_stmt **, const char **);
static prepare_function sqlite3mc_prepare_v2, sqlite3mc_prepare;

static int brilazo_create(void *context, const char **args, int argCount, Fts5Tokenizer **tokenizer)
{
    *tokenizer = (Fts5Tokenizer *)context;
    return SQLITE_OK;
}

static void brilazo_delete(Fts5Tokenizer *tokenizer)
{
}

static int brilazo_tokenize(Fts5Tokenizer *tokenizer, void *context, int flags, const char *text, int length,
                            int (*token)(void *, int, const char *, int, int, int))
{
    char word[256];
    int i = 0, rc = SQLITE_OK;
    while (i < length && rc == SQLITE_OK)
    {
        unsigned char c = (unsigned char)text[i];
        if (c >= 0x80)
        {
            int size = c >= 0xF0 ? 4 : c >= 0xE0 ? 3 : 2;
            size = i + size > length ? length - i : size;
            rc = token(context, 0, text + i, size, i, i + size);
            i += size;
        }
        else if (isalnum(c))
        {
            int start = i, count = 0;
            for (; i < length && (unsigned char)text[i] < 0x80 && isalnum((unsigned char)text[i]); i++)
            {
                if (count < (int)sizeof word)
                {
                    word[count++] = (char)tolower((unsigned char)text[i]);
                }
            }
            rc = token(context, 0, word, count, start, i);
        }
        else
        {
            i++;
        }
    }
    return rc;
}

static fts5_tokenizer brilazo = { brilazo_create, brilazo_delete, brilazo_tokenize };

static void register_brilazo(sqlite3 *db)
{
    fts5_api *fts = 0;
    sqlite3_stmt *statement = 0;
    if (sqlite3_get_clientdata(db, "brilazo"))
    {
        return;
    }
    if (sqlite3mc_prepare_v2(db, "SELECT fts5(?1)", -1, &statement, 0) == SQLITE_OK)
    {
        sqlite3_bind_pointer(statement, 1, (void *)&fts, "fts5_api_ptr", 0);
        sqlite3_step(statement);
    }
    sqlite3_finalize(statement);
    if (fts && fts->xCreateTokenizer(fts, "brilazo", (void *)fts, &brilazo, 0) == SQLITE_OK)
    {
        sqlite3_set_clientdata(db, "brilazo", fts, 0);
    }
}

int sqlite3_prepare_v2(sqlite3 *db, const char *sql, int length, sqlite3_stmt **statement, const char **tail)
{
    register_brilazo(db);
    return sqlite3mc_prepare_v2(db, sql, length, statement, tail);
}

int sqlite3_prepare(sqlite3 *db, const char *sql, int length, sqlite3_stmt **statement, const char **tail)
{
    register_brilazo(db);
    return sqlite3mc_prepare(db, sql, length, statement, tail);
}

__attribute__((constructor)) static void load(void)
{
    sqlite3mc_prepare_v2 = (prepare_function)dlsym(RTLD_NEXT, "sqlite3_prepare_v2");
    sqlite3mc_prepare = (prepare_function)dlsym(RTLD_NEXT, "sqlite3_prepare");
}
