-- The plainest VISUAL (VMFG) database for the InfV helper's jobs, for PostgreSQL reached through the Oracle
-- stand-in (stubs/Oracle). The data layer (Bridevel) opens an "ORACLE" provider with a "server/database" data
-- source, which is its legacy Oracle mode: it looks the database name up in TNSNAMES.ORA (TNS_ADMIN), writes table
-- names without owner, lists tables from SYSTABLES, describes them from SYSCOLUMNS (TBCREATOR 'SYSADM'),
-- USER_INDEXES and USER_IND_COLUMNS (ALL_CONSTRAINTS and ALL_CONS_COLUMNS where a table has no or several unique
-- indexes), and asks USER_OBJECTS for an auditing procedure. Those views are made here over PostgreSQL's own
-- catalog, with Oracle's type names. Run the script as the owner the helper logs on as (OwnerUser); the tables land
-- in that role's current schema. Only the tables and columns the jobs' data documents declare and read exist.

-- Catalog read in legacy Oracle mode.
CREATE VIEW systables AS
SELECT upper(t.table_name::text)::varchar(128) AS name, 'SYSADM'::varchar(30) AS creator,
       'N'::varchar(1) AS system
  FROM information_schema.tables t
 WHERE t.table_schema = current_schema() AND t.table_type = 'BASE TABLE';

CREATE VIEW syscolumns AS
SELECT upper(c.column_name::text)::varchar(128) AS name,
       (CASE c.data_type
          WHEN 'character varying' THEN 'VARCHAR2'
          WHEN 'character' THEN 'CHAR'
          WHEN 'numeric' THEN 'NUMBER'
          WHEN 'integer' THEN 'INTEGER'
          WHEN 'smallint' THEN 'SMALLINT'
          WHEN 'timestamp without time zone' THEN 'DATE'
          WHEN 'date' THEN 'DATE'
          WHEN 'bytea' THEN 'BLOB'
          ELSE upper(c.data_type::text) END)::varchar(30) AS coltype,
       coalesce(c.character_maximum_length, c.numeric_precision, 0)::integer AS length,
       coalesce(c.numeric_scale, 0)::integer AS scale,
       (CASE c.is_nullable WHEN 'YES' THEN 'Y' ELSE 'N' END)::varchar(1) AS nulls,
       c.ordinal_position::integer AS colno,
       'SYSADM'::varchar(30) AS tbcreator,
       upper(c.table_name::text)::varchar(128) AS tbname
  FROM information_schema.columns c
 WHERE c.table_schema = current_schema();

CREATE VIEW user_indexes AS
SELECT upper(i.relname)::varchar(128) AS index_name, upper(t.relname)::varchar(128) AS table_name,
       'SYSADM'::varchar(30) AS table_owner,
       (CASE WHEN x.indisunique THEN 'UNIQUE' ELSE 'NONUNIQUE' END)::varchar(9) AS uniqueness
  FROM pg_index x JOIN pg_class i ON i.oid = x.indexrelid JOIN pg_class t ON t.oid = x.indrelid
 WHERE t.relnamespace = current_schema()::regnamespace;

CREATE VIEW user_ind_columns AS
SELECT upper(i.relname)::varchar(128) AS index_name, upper(t.relname)::varchar(128) AS table_name,
       upper(a.attname)::varchar(128) AS column_name, k.n::integer AS column_position
  FROM pg_index x JOIN pg_class i ON i.oid = x.indexrelid JOIN pg_class t ON t.oid = x.indrelid
  CROSS JOIN LATERAL unnest(x.indkey) WITH ORDINALITY AS k(attnum, n)
  JOIN pg_attribute a ON a.attrelid = t.oid AND a.attnum = k.attnum
 WHERE t.relnamespace = current_schema()::regnamespace;

CREATE VIEW user_objects AS
SELECT upper(c.relname)::varchar(128) AS object_name,
       (CASE c.relkind WHEN 'r' THEN 'TABLE' WHEN 'v' THEN 'VIEW' WHEN 'i' THEN 'INDEX' ELSE 'SEQUENCE' END)::varchar(23) AS object_type
  FROM pg_class c
 WHERE c.relnamespace = current_schema()::regnamespace AND c.relkind IN ('r', 'v', 'i', 'S')
UNION ALL
SELECT upper(p.proname)::varchar(128), (CASE p.prokind WHEN 'p' THEN 'PROCEDURE' ELSE 'FUNCTION' END)::varchar(23)
  FROM pg_proc p
 WHERE p.pronamespace = current_schema()::regnamespace;

CREATE VIEW all_constraints AS
SELECT 'SYSADM'::varchar(30) AS owner, upper(tc.constraint_name::text)::varchar(128) AS constraint_name,
       (CASE tc.constraint_type WHEN 'PRIMARY KEY' THEN 'P' WHEN 'UNIQUE' THEN 'U' WHEN 'FOREIGN KEY' THEN 'R' ELSE 'C' END)::varchar(1) AS constraint_type,
       upper(tc.table_name::text)::varchar(128) AS table_name
  FROM information_schema.table_constraints tc
 WHERE tc.table_schema = current_schema();

CREATE VIEW all_cons_columns AS
SELECT 'SYSADM'::varchar(30) AS owner, upper(k.constraint_name::text)::varchar(128) AS constraint_name,
       upper(k.table_name::text)::varchar(128) AS table_name, upper(k.column_name::text)::varchar(128) AS column_name,
       k.ordinal_position::integer AS position
  FROM information_schema.key_column_usage k
 WHERE k.table_schema = current_schema();

-- Database identity (the legacy connection reads DBVERSION to name its VMFG dataspace).
CREATE TABLE application_global (
  id varchar(15) NOT NULL PRIMARY KEY,
  dbversion varchar(10),
  system_currency_id varchar(15)
);
INSERT INTO application_global (id, dbversion, system_currency_id) VALUES ('1', '7.1.0', 'US');

-- Document numbering (TableDefinition.AutoNumber: "<n>" keys take the next number of TABLE_NAME/COLUMN_NAME).
CREATE TABLE next_number_gen (
  table_name varchar(30) NOT NULL,
  column_name varchar(30) NOT NULL,
  site_id varchar(15) NOT NULL DEFAULT ' ',
  alpha_prefix varchar(10),
  alpha_suffix varchar(10),
  next_number integer NOT NULL,
  leading_zeros varchar(1),
  decimal_places smallint,
  PRIMARY KEY (table_name, column_name, site_id)
);
INSERT INTO next_number_gen (table_name, column_name, alpha_prefix, alpha_suffix, next_number, leading_zeros, decimal_places)
VALUES ('PAYABLE', 'VOUCHER_ID', 'V', '', 1, 'Y', 6);

CREATE TABLE settings (
  name varchar(30) NOT NULL PRIMARY KEY,
  setting_value varchar(255)
);

-- Tables the jobs' data documents declare (DeclareTable, AddChildTable, AddRelatedTable), with the columns they
-- and the InfV helper read and write.
CREATE TABLE payable (
  voucher_id varchar(30) NOT NULL,
  vendor_id varchar(30),
  site_id varchar(30),
  withholding_code varchar(30),
  remit_addr_no integer,
  currency_id varchar(30),
  payb_gl_acct_id varchar(30),
  invoice_id varchar(30),
  type varchar(30),
  invoice_date timestamp,
  payment_date timestamp,
  create_date timestamp,
  posting_date timestamp,
  user_id varchar(30),
  pay_status varchar(30),
  total_amount numeric(15,2),
  paid_amount numeric(15,2),
  discount_taken numeric(15,2),
  terms_net_type varchar(30),
  terms_net_days integer,
  terms_net_date timestamp,
  terms_disc_type varchar(30),
  terms_disc_days integer,
  terms_disc_date timestamp,
  terms_disc_percent numeric(20,8),
  terms_description varchar(80),
  terms_id varchar(30),
  report_1099_misc varchar(30),
  sell_rate numeric(20,8),
  buy_rate numeric(20,8),
  marked_for_purge varchar(30),
  withheld_amount numeric(15,2),
  wh_allowed_amount numeric(15,2),
  user_exch_rate varchar(1),
  posting_candidate varchar(1),
  status_eff_date timestamp,
  landed_cost_inv varchar(1),
  last_paid_date timestamp,
  void_date timestamp,
  PRIMARY KEY (voucher_id)
);

CREATE TABLE vendor (
  id varchar(30) NOT NULL,
  terms_net_type varchar(30),
  terms_net_days integer,
  terms_net_date timestamp,
  def_payb_acct_id varchar(30),
  terms_disc_type varchar(30),
  terms_disc_days integer,
  terms_disc_date timestamp,
  terms_disc_percent numeric(20,8),
  terms_description varchar(80),
  nature_of_trans varchar(30),
  return_trans varchar(30),
  site_id varchar(30),
  currency_id varchar(30),
  def_trans_currency varchar(30),
  def_exp_gl_acct_id varchar(30),
  arrival_code varchar(30),
  trans_code varchar(30),
  country_id varchar(30),
  mode_of_transport varchar(30),
  withholding_code varchar(30),
  def_lbl_format_id varchar(30),
  contact_honorific varchar(30),
  contact_first_name varchar(80),
  contact_initial varchar(30),
  contact_last_name varchar(80),
  contact_salutation varchar(30),
  contact_phone varchar(30),
  contact_fax varchar(30),
  contact_mobile varchar(30),
  contact_email varchar(30),
  free_on_board varchar(30),
  ship_via varchar(30),
  buyer varchar(30),
  contact_position varchar(30),
  name varchar(80),
  active_flag varchar(30),
  def_terms_id varchar(30),
  match_type varchar(30),
  payment_method varchar(30),
  report_1099_misc varchar(30),
  vat_always_disc varchar(30),
  vat_discounted varchar(30),
  vat_override_seq varchar(30),
  PRIMARY KEY (id)
);

CREATE TABLE site (
  id varchar(30) NOT NULL,
  entity_id varchar(30),
  site_name varchar(80),
  add_loc_on_fly varchar(30),
  alloc_to_later_dem varchar(30),
  backflush_sub_ids varchar(30),
  def_shipper_status varchar(30),
  issue_negative varchar(30),
  periods_per_year integer,
  period_type varchar(30),
  vendor_exclusion varchar(30),
  deviation_required varchar(30),
  PRIMARY KEY (id)
);

CREATE TABLE accounting_entity (
  id varchar(30) NOT NULL,
  entity_name varchar(80),
  costing_method varchar(30),
  functional_currency_id varchar(30),
  xchg_rate_date timestamp,
  costing_wip_method varchar(30),
  burden_source varchar(30),
  country_id varchar(30),
  def_language_id varchar(30),
  vat_enabled varchar(30),
  vat_registration varchar(30),
  costing_source varchar(30),
  intrastat_enabled varchar(30),
  wipvas_enabled varchar(30),
  withhold_enabled varchar(30),
  ddp_enabled varchar(30),
  fifo_by_location varchar(30),
  commission_support varchar(30),
  PRIMARY KEY (id)
);

CREATE TABLE withholding (
  code varchar(30) NOT NULL,
  PRIMARY KEY (code)
);

CREATE TABLE vendor_remit_addr (
  vendor_id varchar(30) NOT NULL,
  addr_no integer NOT NULL,
  PRIMARY KEY (vendor_id, addr_no)
);

CREATE TABLE currency (
  id varchar(30) NOT NULL,
  euro_participant varchar(30),
  xchg_rate numeric(20,8),
  name varchar(80),
  i_curr_digits integer,
  tracking_currency varchar(30),
  PRIMARY KEY (id)
);

CREATE TABLE account (
  id varchar(30) NOT NULL,
  type varchar(30),
  summary_account varchar(30),
  description varchar(80),
  active_flag varchar(30),
  revalue varchar(30),
  PRIMARY KEY (id)
);

CREATE TABLE payable_line (
  voucher_id varchar(30) NOT NULL,
  line_no integer NOT NULL,
  purc_order_id varchar(30),
  purc_order_line_no integer,
  receiver_id varchar(30),
  receiver_line_no integer,
  gl_account_id varchar(30),
  po_gl_account_id varchar(30),
  vat_rcv_gl_acct_id varchar(30),
  vat_gl_acct_id varchar(30),
  duty_gl_acct_id varchar(30),
  hts_code varchar(30),
  workorder_type varchar(30),
  workorder_base_id varchar(30),
  workorder_lot_id varchar(30),
  workorder_split_id varchar(30),
  reference varchar(80),
  qty numeric(20,8),
  amount numeric(15,2),
  fixed_charge numeric(15,2),
  disc_allowed varchar(30),
  cost_category varchar(30),
  withhold_type varchar(30),
  vat_amount numeric(15,2),
  duty_amount numeric(15,2),
  vat_code varchar(30),
  vat_percent numeric(20,8),
  vat_rcv_amount numeric(15,2),
  vat_rcv_percent numeric(20,8),
  vat_category varchar(30),
  landed_cost_inv varchar(1),
  PRIMARY KEY (voucher_id, line_no)
);

CREATE TABLE purchase_order (
  id varchar(30) NOT NULL,
  vendor_id varchar(30),
  site_id varchar(30),
  currency_id varchar(30),
  sell_rate numeric(20,8),
  exch_rate_fixed varchar(1),
  terms_net_type varchar(30),
  terms_net_days integer,
  terms_net_date timestamp,
  terms_disc_type varchar(30),
  terms_disc_days integer,
  terms_disc_date timestamp,
  terms_disc_percent numeric(20,8),
  terms_description varchar(80),
  shipto_addr_no integer,
  terms_id varchar(30),
  contact_id varchar(30),
  create_date timestamp,
  order_date timestamp,
  desired_recv_date timestamp,
  promise_date timestamp,
  promise_ship_date timestamp,
  warehouse_id varchar(30),
  vend_bank_id varchar(30),
  entered_by varchar(30),
  total_amt_ordered numeric(15,2),
  total_amt_recvd numeric(15,2),
  last_received_date timestamp,
  status varchar(30),
  posting_candidate varchar(1),
  back_order varchar(30),
  buy_rate numeric(20,8),
  consignment varchar(30),
  dispatched varchar(30),
  edi_blanket_flag varchar(30),
  internal_order varchar(30),
  marked_for_purge varchar(30),
  PRIMARY KEY (id)
);

CREATE TABLE purc_order_line (
  purc_order_id varchar(30) NOT NULL,
  line_no integer NOT NULL,
  service_id varchar(30),
  minimum_charge numeric(15,2),
  unit_price numeric(20,8),
  trade_disc_percent numeric(20,8),
  fixed_charge numeric(15,2),
  purchase_um varchar(30),
  part_id varchar(30),
  site_id varchar(30),
  gl_expense_acct_id varchar(30),
  vat_category varchar(30),
  trans_category_id varchar(30),
  line_status varchar(30),
  order_qty numeric(20,8),
  total_received_qty numeric(15,2),
  total_usr_recd_qty numeric(15,2),
  last_received_date timestamp,
  total_amt_ordered numeric(15,2),
  total_amt_recvd numeric(15,2),
  vendor_part_id varchar(30),
  warehouse_id varchar(30),
  dispatched varchar(30),
  posting_candidate varchar(1),
  user_order_qty numeric(20,8),
  wip_vas_required varchar(30),
  PRIMARY KEY (purc_order_id, line_no)
);

CREATE TABLE receiver_line (
  purc_order_id varchar(30) NOT NULL,
  purc_order_line_no integer NOT NULL,
  receiver_id varchar(30) NOT NULL,
  line_no integer NOT NULL,
  user_received_qty numeric(20,8),
  invoice_id varchar(30),
  inspect_qty numeric(20,8),
  transaction_id integer,
  serv_trans_id integer,
  location_id varchar(30),
  unit_price numeric(20,8),
  warehouse_id varchar(30),
  received_qty numeric(20,8),
  rejected_qty numeric(20,8),
  PRIMARY KEY (purc_order_id, purc_order_line_no, receiver_id, line_no)
);

CREATE TABLE harmonized_tariff (
  hts_code varchar(30) NOT NULL,
  PRIMARY KEY (hts_code)
);

CREATE TABLE work_order (
  type varchar(30) NOT NULL,
  base_id varchar(30) NOT NULL,
  lot_id varchar(30) NOT NULL,
  split_id varchar(30) NOT NULL,
  sub_id varchar(30),
  status varchar(30),
  PRIMARY KEY (type, base_id, lot_id, split_id)
);

CREATE TABLE payable_dist (
  voucher_id varchar(30) NOT NULL,
  dist_no integer NOT NULL,
  entry_no integer NOT NULL,
  currency_id varchar(30) NOT NULL,
  amount numeric(15,2),
  amount_type varchar(10),
  gl_account_id varchar(30),
  native_amount numeric(15,2),
  posting_date timestamp,
  posting_status varchar(30),
  site_id varchar(30),
  entity_id varchar(30),
  native varchar(30),
  batch_id varchar(30),
  PRIMARY KEY (voucher_id, dist_no, entry_no, currency_id)
);

CREATE TABLE payable_curr (
  voucher_id varchar(30) NOT NULL,
  currency_id varchar(30) NOT NULL,
  amount numeric(15,2),
  sell_rate numeric(20,8),
  buy_rate numeric(20,8),
  PRIMARY KEY (voucher_id, currency_id)
);

CREATE TABLE payb_line_curr (
  voucher_id varchar(30) NOT NULL,
  line_no integer NOT NULL,
  currency_id varchar(30) NOT NULL,
  amount numeric(15,2),
  sell_rate numeric(20,8),
  buy_rate numeric(20,8),
  PRIMARY KEY (voucher_id, line_no, currency_id)
);

CREATE TABLE vendor_contact (
  vendor_id varchar(30) NOT NULL,
  contact_no integer NOT NULL,
  PRIMARY KEY (vendor_id, contact_no)
);

CREATE TABLE vend_cont_eml_doc (
  vendor_id varchar(30) NOT NULL,
  contact_no integer NOT NULL,
  document_type varchar(30) NOT NULL,
  site_id varchar(30) NOT NULL,
  PRIMARY KEY (vendor_id, contact_no, document_type, site_id)
);

CREATE TABLE label_format (
  id varchar(30) NOT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE vend_contact (
  vendor_id varchar(30) NOT NULL,
  contact_no integer NOT NULL,
  contact_id varchar(30),
  PRIMARY KEY (vendor_id, contact_no)
);

CREATE TABLE shipto_address (
  addr_no integer NOT NULL,
  PRIMARY KEY (addr_no)
);

CREATE TABLE terms (
  id varchar(30) NOT NULL,
  description varchar(80),
  active_flag varchar(30),
  net_type varchar(30),
  net_days integer,
  net_date timestamp,
  disc_type varchar(30),
  disc_days integer,
  disc_date timestamp,
  disc_percent numeric(20,8),
  end_of_month varchar(30),
  freight_terms varchar(30),
  period_type varchar(30),
  vat_on_first_inst varchar(30),
  PRIMARY KEY (id)
);

CREATE TABLE purc_order_binary (
  purc_order_id varchar(30) NOT NULL,
  type varchar(30) NOT NULL,
  PRIMARY KEY (purc_order_id, type)
);

CREATE TABLE purc_order_curr (
  purc_order_id varchar(30) NOT NULL,
  currency_id varchar(30) NOT NULL,
  PRIMARY KEY (purc_order_id, currency_id)
);

CREATE TABLE units (
  unit_of_measure varchar(30) NOT NULL,
  scale integer,
  PRIMARY KEY (unit_of_measure)
);

CREATE TABLE part (
  id varchar(30) NOT NULL,
  commodity_code varchar(30),
  product_code varchar(30),
  unit_price numeric(20,8),
  stock_um varchar(30),
  whsale_unit_cost numeric(20,8),
  hts_code varchar(30),
  orig_country_id varchar(30),
  material_code varchar(30),
  piece_tracked varchar(30),
  consumable varchar(30),
  inventory_locked varchar(30),
  unit_material_cost numeric(20,8),
  unit_labor_cost numeric(20,8),
  unit_burden_cost numeric(20,8),
  unit_service_cost numeric(20,8),
  fixed_cost numeric(20,8),
  purc_bur_percent numeric(20,8),
  purc_bur_per_unit numeric(20,8),
  burden_percent numeric(20,8),
  burden_per_unit numeric(20,8),
  length_reqd varchar(30),
  width_reqd varchar(30),
  height_reqd varchar(30),
  inspection_reqd varchar(30),
  weight_um varchar(30),
  label_um varchar(30),
  pref_vendor_id varchar(30),
  tariff_code varchar(30),
  def_lbl_format_id varchar(30),
  description varchar(80),
  days_of_supply integer,
  demand_history varchar(30),
  detail_only varchar(30),
  fabricated varchar(30),
  fixed_order_qty numeric(20,8),
  intrastat_exempt varchar(30),
  maximum_order_qty numeric(20,8),
  minimum_order_qty numeric(20,8),
  mrp_exceptions varchar(30),
  mrp_required varchar(30),
  order_point numeric(20,8),
  order_policy varchar(30),
  planning_leadtime integer,
  private_um_conv varchar(30),
  purchased varchar(30),
  safety_stock_qty numeric(20,8),
  stocked varchar(30),
  tool_or_fixture varchar(30),
  PRIMARY KEY (id)
);

CREATE TABLE part_site (
  part_id varchar(30) NOT NULL,
  site_id varchar(30) NOT NULL,
  unit_price numeric(20,8),
  fixed_cost numeric(20,8),
  whsale_unit_cost numeric(20,8),
  unit_material_cost numeric(20,8),
  unit_labor_cost numeric(20,8),
  unit_burden_cost numeric(20,8),
  unit_service_cost numeric(20,8),
  burden_per_unit numeric(20,8),
  excise_unit_price numeric(20,8),
  new_burden_cost numeric(20,8),
  new_burden_perunit numeric(20,8),
  new_fixed_cost numeric(20,8),
  new_labor_cost numeric(20,8),
  new_material_cost numeric(20,8),
  new_service_cost numeric(20,8),
  purc_bur_per_unit numeric(20,8),
  burden_percent numeric(20,8),
  new_burden_percent numeric(20,8),
  purc_bur_percent numeric(20,8),
  engineering_mstr varchar(30),
  PRIMARY KEY (part_id, site_id)
);

CREATE TABLE service (
  id varchar(30) NOT NULL,
  description varchar(80),
  vendor_id varchar(30),
  est_cost_per_unit numeric(20,8),
  est_min_charge numeric(15,2),
  est_base_charge numeric(15,2),
  vat_code varchar(30),
  service_part_id varchar(30),
  usage_um varchar(30),
  plan_transit_days integer,
  schedule_rank varchar(30),
  run varchar(30),
  run_type varchar(30),
  load_size_qty numeric(20,8),
  minimum_move_qty numeric(20,8),
  PRIMARY KEY (id)
);

CREATE TABLE service_site (
  service_id varchar(30) NOT NULL,
  site_id varchar(30) NOT NULL,
  est_base_charge numeric(15,2),
  est_cost_per_unit numeric(20,8),
  est_min_charge numeric(15,2),
  PRIMARY KEY (service_id, site_id)
);

CREATE TABLE vat_category (
  id varchar(30) NOT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE trans_category (
  id varchar(30) NOT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE purc_line_binary (
  purc_order_id varchar(30) NOT NULL,
  purc_order_line_no integer NOT NULL,
  type varchar(30) NOT NULL,
  PRIMARY KEY (purc_order_id, purc_order_line_no, type)
);

CREATE TABLE purc_line_del (
  purc_order_id varchar(30) NOT NULL,
  purc_order_line_no integer NOT NULL,
  del_sched_line_no integer NOT NULL,
  PRIMARY KEY (purc_order_id, purc_order_line_no, del_sched_line_no)
);

CREATE TABLE receiver (
  id varchar(30) NOT NULL,
  site_id varchar(30),
  purc_order_id varchar(30),
  received_date timestamp,
  PRIMARY KEY (id)
);

CREATE TABLE intra_receivr_line (
  receiver_id varchar(30) NOT NULL,
  receiver_line_no integer NOT NULL,
  PRIMARY KEY (receiver_id, receiver_line_no)
);

CREATE TABLE receiver_line_del (
  receiver_id varchar(30) NOT NULL,
  receiver_line_no integer NOT NULL,
  line_no integer NOT NULL,
  PRIMARY KEY (receiver_id, receiver_line_no, line_no)
);

CREATE TABLE tariff (
  code varchar(30) NOT NULL,
  PRIMARY KEY (code)
);

CREATE TABLE part_binary (
  part_id varchar(30) NOT NULL,
  type varchar(30) NOT NULL,
  PRIMARY KEY (part_id, type)
);

CREATE TABLE part_co_binary (
  part_id varchar(30) NOT NULL,
  type varchar(30) NOT NULL,
  PRIMARY KEY (part_id, type)
);

CREATE TABLE part_po_binary (
  part_id varchar(30) NOT NULL,
  type varchar(30) NOT NULL,
  PRIMARY KEY (part_id, type)
);

CREATE TABLE part_mfg_binary (
  part_id varchar(30) NOT NULL,
  type varchar(30) NOT NULL,
  PRIMARY KEY (part_id, type)
);

CREATE TABLE part_alias (
  part_id varchar(30) NOT NULL,
  id varchar(30) NOT NULL,
  PRIMARY KEY (part_id, id)
);

CREATE TABLE part_substitute (
  part_id varchar(30) NOT NULL,
  substitute_part_id varchar(30) NOT NULL,
  PRIMARY KEY (part_id, substitute_part_id)
);

CREATE TABLE part_cross_selling (
  part_id varchar(30) NOT NULL,
  cross_sell_part_id varchar(30) NOT NULL,
  PRIMARY KEY (part_id, cross_sell_part_id)
);

CREATE TABLE part_location (
  part_id varchar(30) NOT NULL,
  warehouse_id varchar(30) NOT NULL,
  location_id varchar(30) NOT NULL,
  locked varchar(30),
  status varchar(30),
  PRIMARY KEY (part_id, warehouse_id, location_id)
);

CREATE TABLE cycle_count_part (
  part_id varchar(30) NOT NULL,
  warehouse_id varchar(30) NOT NULL,
  PRIMARY KEY (part_id, warehouse_id)
);

CREATE TABLE part_units_conv (
  part_id varchar(30) NOT NULL,
  from_um varchar(30) NOT NULL,
  to_um varchar(30) NOT NULL,
  PRIMARY KEY (part_id, from_um, to_um)
);

CREATE TABLE part_warehouse (
  part_id varchar(30) NOT NULL,
  warehouse_id varchar(30) NOT NULL,
  auto_create varchar(30),
  order_policy varchar(30),
  PRIMARY KEY (part_id, warehouse_id)
);

CREATE TABLE demand_forecast (
  part_id varchar(30) NOT NULL,
  required_date timestamp NOT NULL,
  warehouse_id varchar(30) NOT NULL,
  PRIMARY KEY (part_id, required_date, warehouse_id)
);

CREATE TABLE part_shipping (
  part_id varchar(30) NOT NULL,
  customer_id varchar(30) NOT NULL,
  shipto_id varchar(30) NOT NULL,
  container_part_id varchar(30) NOT NULL,
  container_um varchar(30),
  skid_part_id varchar(30),
  skid_um varchar(30),
  package_type varchar(30),
  PRIMARY KEY (part_id, customer_id, shipto_id, container_part_id)
);

CREATE TABLE customer (
  id varchar(30) NOT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE cust_address (
  customer_id varchar(30) NOT NULL,
  shipto_id varchar(30) NOT NULL,
  PRIMARY KEY (customer_id, shipto_id)
);

CREATE TABLE package_type (
  code varchar(30) NOT NULL,
  PRIMARY KEY (code)
);

CREATE TABLE terms_inst (
  terms_id varchar(30) NOT NULL,
  inst_no integer NOT NULL,
  inst_percent numeric(20,8),
  period integer,
  PRIMARY KEY (terms_id, inst_no)
);

CREATE TABLE fin_dist_detail (
  process_type varchar(30) NOT NULL,
  source_id varchar(30) NOT NULL,
  source_line_no integer NOT NULL,
  source_dist_no integer NOT NULL,
  source_entry_no integer NOT NULL,
  amount_type varchar(10) NOT NULL,
  gl_account_id varchar(30) NOT NULL,
  currency_id varchar(30) NOT NULL,
  site_id varchar(30),
  amount numeric(15,2),
  PRIMARY KEY (process_type, source_id, source_line_no, source_dist_no, source_entry_no, amount_type, gl_account_id, currency_id)
);

CREATE TABLE currency_entity (
  currency_id varchar(30) NOT NULL,
  entity_id varchar(30) NOT NULL,
  tracking_currency varchar(30),
  PRIMARY KEY (currency_id, entity_id)
);

CREATE TABLE gl_interface (
  id varchar(30) NOT NULL,
  description varchar(80),
  PRIMARY KEY (id)
);

CREATE TABLE gl_interface_acct (
  interface_id varchar(30) NOT NULL,
  site_id varchar(30) NOT NULL,
  entity_id varchar(30),
  gl_account_id varchar(30),
  PRIMARY KEY (interface_id, site_id)
);

CREATE TABLE account_period (
  site_id varchar(30) NOT NULL,
  acct_year integer NOT NULL,
  acct_period integer NOT NULL,
  entity_id varchar(30),
  begin_date timestamp,
  end_date timestamp,
  status varchar(30),
  PRIMARY KEY (site_id, acct_year, acct_period)
);
