#!/usr/bin/env python3
# Stand-in for SQL Server's dialect: prints SQL that fills stand_in_names with every identifier of the given schema files written with capitals.
"""Usage: names.py FILES... | psql ...  (after compat.sql and the schema; the first spelling of a name wins)."""
import re
import sys

KEYWORDS = set("""
add all alter always and any array as asc begin between bigint bigserial boolean by cascade case cast char character check
coalesce column comment constraint count create current_timestamp date decimal declare default delete desc distinct do double drop else end
exists false float for foreign from function generated group having identity if in index inner insert int integer into is join
key language left like limit max min not null numeric offset on or order out inout outer plpgsql precision primary real references
replace return returns right select serial set smallint sql sum table text then time timestamp to true union unique update
values varchar view when where with without zone
""".split())

seen = {}
for path in sys.argv[1:]:
    with open(path, encoding="utf-8") as f:
        sql = f.read()
    # Drop comments and string literals; the names in function bodies count too.
    sql = re.sub(r"--[^\n]*|/\*.*?\*/|'(?:[^']|'')*'", " ", sql, flags=re.S)
    for name in re.findall(r'(?<![\w$])[A-Za-z_][A-Za-z0-9_]*', sql):
        low = name.lower()
        if name != low and low not in KEYWORDS and low not in seen:
            seen[low] = name
for low, name in seen.items():
    print("insert into stand_in_names (lname, name) values ('%s', '%s') on conflict do nothing;" % (low, name))
