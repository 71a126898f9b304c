require('dotenv').config();
const express = require('express');
const products = require('./routes/products');
const cart = require('./routes/cart');
const orders = require('./routes/orders');
const auth = require('./routes/auth');

const app = express();
app.use(express.json());
app.use(products);
app.use(cart.router);
app.use(orders);
app.use(auth);

app.listen(process.env.PORT || 3000);
