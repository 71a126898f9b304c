import 'dotenv/config';
import express from 'express';
import products from './routes/products.js';
import * as cart from './routes/cart.js';
import orders from './routes/orders.js';
import auth from './routes/auth.js';

const app = express();
app.use(express.json());
app.use(products);
app.use(cart.router);
app.use(orders);
app.use(auth);

app.listen(process.env.PORT || 3000);
