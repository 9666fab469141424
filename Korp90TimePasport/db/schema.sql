-- The table Korp90TimePasport keeps passport times in (unquoted names fold to lower case).
create schema if not exists KORP_90;
create table if not exists KORP_90.Tab_korp_90 (
    nplav varchar(20) not null,
    d_beg timestamp,
    d_end timestamp
);
